/*
 * A space controller that runs only base setup and then signals ready at once.
 */
using Wild;

namespace Wild
{
	class EmptySpaceController : SpaceController
	{
		public override void Init(string spaceId)
		{
			base.Init(spaceId);

			SignalReady();
		}
	}

	class EmptySpaceVC : SpaceVC
	{
	}
}
