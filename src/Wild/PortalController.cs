/*
 * Places the player's portal and publishes its state, held in a PortalSerializer, through
 * playerOutput whenever that state changes. Show and Hide also set a five-frame drain, and Update
 * republishes the state on each of those frames. Entering a space hides the portal, and a teleport
 * republishes it. Both message subscriptions are added in Init and removed in OnDestroy.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Wild
{
  public class PortalController : ControllerComponent
  {
    private readonly PortalSerializer data = new PortalSerializer();
    private SpaceController space;
    private int drain;

    public bool isOpen
    {
      get
      {
        return this.data.open;
      }
    }

    void Update()
    {
      if (drain > 0)
      {
        drain--;
        UpdateNetwork();
      }
    }

    public override void Init(PlayerController pc)
    {
      base.Init(pc);

      Hide();

      port.msg.Add<Port.Content>("ws_EntrSp", Port_OnEnterSpace);
      port.msg.Add<bool, float>("ws_ptel_", OnTeleport);
    }

    void OnDestroy()
    {
      port.msg.Remove<Port.Content>("ws_EntrSp", Port_OnEnterSpace);
      port.msg.Remove<bool, float>("ws_ptel_", OnTeleport);
    }

    public void Show(string enterSpaceId, string exitSpaceId, Vector3 pos)
    {
      // Places the portal at the given point and aims it at the head, using both positions
      // converted into the room's local space. It then scales the portal by the room and lifts it
      // along its up axis by a quarter of its scaled height.
      transform.position = player.room.transform.InverseTransformPoint(pos);
      transform.LookAt(player.room.transform.InverseTransformPoint(player.head.transform.position));
      transform.localScale = Vector3.one * player.room.scale;
      transform.position += transform.up * player.room.transform.InverseTransformVector(transform.localScale).y * 0.25f;

      // spawnId is incremented on every Show, so each spawn carries a distinct value in the
      // published state.
      this.data.spawnId++;
      this.data.entranceId = enterSpaceId;
      this.data.exitId = exitSpaceId;
      this.data.velocity = this.data.angularVelocity = Vector3.zero;

      this.data.open = true;
      // SetPosition sets the scale back to one, replacing the room scale used for the lift, and
      // publishes the state.
      SetPosition(transform.position, transform.rotation);
      drain = 5;
    }

    public void Hide()
    {
      this.data.open = false;
      UpdateNetwork();
      this.drain = 5;
    }

    public void SetPosition(Vector3 pos, Quaternion rot)
    {
      this.data.transform.position = this.transform.position = pos;
      this.data.transform.rotation = this.transform.rotation = rot;
      this.data.transform.scale = this.transform.localScale = Vector3.one;
      UpdateNetwork();
    }

    public void SetVelocity(Vector3 vel, Vector3 angVel)
    {
      this.data.velocity = vel;
      this.data.angularVelocity = angVel;
      UpdateNetwork();
    }

    public bool HasVelocity()
    {
      return data.velocity.magnitude != 0 && data.angularVelocity.magnitude != 0;
    }

    private void Port_OnEnterSpace(Port.Content content)
    {
      Hide();
    }

    private void OnTeleport(bool inWorkshop, float size)
    {
      UpdateNetwork();
    }

    private void UpdateNetwork()
    {
      playerOutput.UpdateData(data.Type(), data);
    }
  }
}
