/*
 * Controller and view for painting, each exposing only an unsigned color index.
 */
namespace Wild
{
    internal interface IPaintController : IController
    {
        IUIntController colorIndex { get; }
    }


    internal interface IPaintView : IView
    {
        IUIntView colorIndex { get; }
    }
}
