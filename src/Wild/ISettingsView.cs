/*
 * Empty interfaces that give the settings controller and view the IController and IView contracts.
 */
namespace Wild
{
    internal interface ISettingsController : IController
    {
    }


    internal interface ISettingsView : IView
    {
    }
}
