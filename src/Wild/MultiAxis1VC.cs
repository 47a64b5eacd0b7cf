/*
 * Sends one value to every listed Axis1VC. Reading returns the first one's value.
 */
namespace Wild
{
	public class MultiAxis1VC : Axis1VC
    {
	    public Axis1VC[] vcs;

	    public override float axis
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
