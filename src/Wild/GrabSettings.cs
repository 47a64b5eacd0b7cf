/*
 * Pairs a controller and a view for grab settings, with the same five members on each side: two
 * unsigned-int settings for grid and rotation snapping and three bools for surface snap, staying
 * upright and axis alignment.
 */
namespace Wild
{
    internal interface IGrabSettingsController : IController
    {
        IUIntController gridSnapping { get; }
        IUIntController rotationSnapping { get; }
        IBoolController surfaceSnap { get; }
        IBoolController stayUpRight { get; }
        IBoolController axisAlign { get; }
    }


    internal interface IGrabSettingsView : IView
    {
        IUIntView gridSnapping { get; }
        IUIntView rotationSnapping { get; }
        IBoolView surfaceSnap { get; }
        IBoolView stayUpRight { get; }
        IBoolView axisAlign { get; }
    }
}
