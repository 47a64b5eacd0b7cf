/*
 * Controller and view for measuring. Each carries the measure mode and units through generic value
 * interfaces typed by Wildspace.MeasureMode and Wildspace.MeasureUnits.
 */
namespace Wild
{
    internal interface IMeasureController : IController
    {
        IValueController<Wildspace.MeasureMode> measureType { get; }
        IValueController<Wildspace.MeasureUnits> units { get; }
    }


    internal interface IMeasureView : IView
    {
        IValueView<Wildspace.MeasureMode> measureType { get; }
        IValueView<Wildspace.MeasureUnits> units { get; }
    }
}
