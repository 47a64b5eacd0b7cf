/*
 * Controls the AR tool. On attach it creates a laser sub-tool from laserTemplate and links the
 * laser's serializer data into its own, then runs the base attach. Each frame, while a hold is in
 * progress, it adds up elapsed time and switches the laser on once more than half a second has
 * passed.
 */
using Port;
using UnityEngine;

namespace Wild
{
  public class ARToolController : BaseToolController
  {
    
    public LaserToolController laserTemplate;
    
    private LaserToolController laser;
    /// <summary>
    /// The serializer is the tool's own ARToolSerializer, so the laser's data, linked in Attach, is
    /// carried with it.
    /// </summary>
    public override ISerializer serializer => data;

    public override void Attach(DeviceController device, CursorController rootCursor)
    {
      // The laser data must be linked before base.Attach runs.
      laser = AddSubTool(Instantiate(laserTemplate, transform, false));
      data.laser = laser.data;
      base.Attach(device, rootCursor);
    }
    
    protected override void Update()
    {
      const float minHoldTime = 0.5f;
      if (holding)
      {
        holdTime += Time.deltaTime;
        // With 60 frames per second, this passes on about the 31st frame; the hold state is then
        // reset, so the laser is switched on only once per hold.
        if (holdTime > minHoldTime)
        {
          laser.ToggleActive(true);
          holding = false;
          holdTime = 0;
        }
      }

      base.Update();
    }

    public override ToolController OnInputEvent(InputArgs args)
    {
      return base.OnInputEvent(args);
    }

    readonly ARToolSerializer data = new ARToolSerializer();
    private float holdTime = 0;
    private bool holding = false;
    
    // For testing only
    private Vector2 initialTouchValue;
  }
}
