/*
 * Sends one Vector2 to every listed Axis2VC. Reading returns the first one's value.
 */
using UnityEngine;

namespace Wild
{
	public class MultiAxis2VC : Axis2VC
    {
	    public Axis2VC[] vcs;

	    public override Vector2 axis
	    {
		    get
		    {
			    return vcs[0].axis;
		    }
		    set
		    {
			    foreach (var vc in vcs)
			    {
				    vc.axis = value;
			    }
		    }
	    }

	    public override void Init()
	    {
		    foreach (var vc in vcs)
		    {
			    vc.Init();
		    }
	    }
    }
}
