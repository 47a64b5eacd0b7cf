/*
 * Controller and view for tours. The view offers thumbnail strings, the active index and a button
 * state. The controller sets the active index, takes int indexes to present, move or delete
 * entries, and steps to the next or previous viewpoint.
 */
namespace Wild
{
    internal interface IToursController : IController
    {
        IUIntController activeView { get; }
        void DoTourButtonAction();
        void Present( int index );
        void MoveUp( int index );
        void MoveDown( int index );
        void Delete( int index );
        void PresentNextViewpoint();
        void PresentPrevViewpoint();
    }


    internal interface IToursView : IView
    {
        IListView<string> viewThumbs { get; }
        IUIntView activeView { get; }
        IValueView<Wildspace.TourButtonState> tourButtonState { get; }
    }
}
