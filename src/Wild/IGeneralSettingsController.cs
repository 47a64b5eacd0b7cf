/*
 * Controller and view for general settings, matching member for member: two bools, two unsigned
 * ints for handedness and units, and a version string.
 */
namespace Wild
{
    internal interface IGeneralSettingsController : IController
    {
        IBoolController showCentralMenu { get; }
        IBoolController showTooltips { get; }
        IUIntController handedness { get; }
        IUIntController units { get; }
        IStringController version { get; }
    }


    internal interface IGeneralSettingsView : IView
    {
        IBoolView showCentralMenu { get; }
        IBoolView showTooltips { get; }
        IUIntView handedness { get; }
        IUIntView units { get; }
        IStringView version { get; }
    }
}
