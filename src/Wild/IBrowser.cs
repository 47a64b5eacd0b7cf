/*
 * IBrowser is a disposable page host with load, focus, blur and dev-tools calls.
 * IWebLibraryBrowser extends it with visibility, zoom, an error event and a page-load event. It
 * declares its own OnReceiveCommands and SendCommands with the same signatures as
 * IBrowserCommander but does not inherit that interface.
 */
using System;


namespace Wild
{
    internal interface IBrowser : IDisposable
    {
        void LoadUrl( string url );
        void Focus();
        void Blur();
        void EnableDevTools( bool enable );
    }


    public interface IBrowserCommander
    {
        event Action<string> OnReceiveCommands;
        void SendCommands( string json );
    }


    internal interface IWebLibraryBrowser : IBrowser
    {
        bool Visible { get; set; }
        float Zoom { get; set; }
        event Action OnError;
        event Action<string> OnReceiveCommands;
        void SendCommands( string json );
        event Action OnPageLoadFinished;
    }
}
