/*
 * Lists three modes, Run, Edit and Calibrate, numbered zero to two.
 */
namespace Wild
{
	public enum ARMode
	{
		Run = 0,
		Edit = 1,
		Calibrate = 2,
	}
}
