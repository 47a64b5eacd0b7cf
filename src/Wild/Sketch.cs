/*
 * Controller and view for sketching, each pairing an unsigned color index with a mode typed by
 * Wildspace.SketchMode.
 */
namespace Wild
{
    internal interface ISketchController : IController
    {
        IUIntController colorIndex { get; }
        IValueController<Wildspace.SketchMode> mode { get; }
    }


    internal interface ISketchView : IView
    {
        IUIntView colorIndex { get; }
        IValueView<Wildspace.SketchMode> mode { get; }
    }
}
