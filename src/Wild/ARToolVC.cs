/*
 * View side of the AR tool. It adds a laser view only for people who are not clones, removes it
 * again on detach, and passes the laser part of incoming data to the laser when one exists.
 */
using Port;
using Port.Msg;
using UnityEngine;
using WildMath;

namespace Wild
{
  public class ARToolVC : BaseToolVC
  {
    public LaserToolVC laserTemplate;
    
    private LaserToolVC laser;

    public override void Attach(DeviceVC device)
    {
      if (!device.person.isClone)
      {
        laser = CreateSubtool(laserTemplate);
      }
      base.Attach(device);
    }

    public override void Dettach(SpaceVC space)
    {
      RemoveAndDestroySubTool(laser);
      base.Dettach(space);
    }

    public override void UpdateData(ISerializer newData)
    {
      // Clone views have no laser, so their laser data is skipped.
      var data = newData as ARToolSerializer;
      if (laser != null)
      {
        laser.UpdateData(data.laser);
      }
      base.UpdateData(data);
    }
  }
}
