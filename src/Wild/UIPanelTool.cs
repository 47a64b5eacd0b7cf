/*
 * Controller and view sharing a single bool named show.
 */
namespace Wild
{
    internal interface IUIPanelToolController : IController
    {
        IBoolController show { get; }
    }


    internal interface IUIPanelToolView : IView
    {
        IBoolView show { get; }
    }
}
