/*
 * Lets a local player grab, move and throw their own portal, passing its transform and velocity on
 * to PortalController. Only local instances subscribe to the spawn message for their space. When
 * that message arrives, the cursor-enter call it triggers grabs the portal at once. The controller
 * reference is taken from the cursor on cursor enter, so moves and throws depend on that step
 * having happened first.
 */
using UnityEngine;
using System.Collections.Generic;


namespace Wild
{
  public class PortalGrabbable : Throwable
  {
    private string id;
    private PortalController pc;

    public override string abilityId { get { return this.id; } }

    private string spaceId;
    private bool local;
    private bool grabOnCursorEnter;

    private void AddOnPortalSpawn()
    {
      if (this.local)
      {
        this.port.msg.Add<CursorController>("ws_PoO_" + this.spaceId, OnPortalSpawn);
      }
    }

    protected override void Awake()
    {
      base.Awake();

      // Subscribes here only if Init has already supplied an id; otherwise Init subscribes once
      // the component is active.
      if (!string.IsNullOrEmpty(this.id))
      {
        AddOnPortalSpawn();
      }
    }

    public void Init(string id, string spaceId, bool local)
    {
      this.id = id;
      this.spaceId = spaceId;
      this.local = local;

      if (this.isActiveAndEnabled)
      {
        AddOnPortalSpawn();
      }
    }

    void OnDestroy()
    {
      if (this.local)
      {
        this.port.msg.Remove<CursorController>("ws_PoO_" + this.spaceId, OnPortalSpawn);
      }
      // The ability's removal is announced on every destroy, whether the portal is local or not.
      this.port.msg.Send<IAbility>("ws_abl_dstr", this);
    }

    void OnEnable()
    {
      OnEnabled();
    }

    void OnEnabled()
    {
      this.CancelThrow();
    }

    void OnPortalSpawn(CursorController cursorController)
    {
      if (this.local)
      {
        this.grabOnCursorEnter = true;
        OnCursorEnter(cursorController);
      }
    }

    public override bool OnCursorEnter(CursorController cursor)
    {
      base.OnCursorEnter(cursor);
      if (this.local)
      {
        this.pc = cursor.tool.device.player.portal;
        if (grabOnCursorEnter)
        {
          grabOnCursorEnter = false;
          cursor.device.tool.grab.Grab(this);
        }
      }
      return true;
    }

    public override bool IsInteractable(CursorController cursor)
    {
      // Non-local portals, and cursors in a room belonging to a different space, cannot interact.
      if (!this.local || cursor.device.room.spaceId != spaceId)
      {
        return false;
      }
      return base.IsInteractable(cursor);
    }

    protected override void SendTransform(Vector3 newPos, Quaternion newRot, Vector3 newLocalScale)
    {
      if (this.local)
      {
        pc.SetPosition(newPos, newRot);
      }
    }

    protected override bool StartThrow(Vector3 velocity, Vector3 angularVelocity)
    {
      if (this.local)
      {
        this.pc.SetVelocity(velocity, angularVelocity);
      }
      // The result reports whether the velocity was handed to the controller.
      return this.local;

    }

    protected override void ThrowComplete()
    {
      if (this.local && pc.HasVelocity())
      {
        this.pc.SetVelocity(Vector3.zero, Vector3.zero);
        this.pc.Hide();
      }
    }
  }
}
