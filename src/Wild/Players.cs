/*
 * Declares player and view-context contracts. _IPlayerController adds TryGetView and
 * TryGetController, constrained to IView and IController, to the public focus and action calls.
 * IUIViewContext repeats those two lookups and the focus pair and adds a facet registry.
 * IDynamicVC binds with an id, an IFacetRegistry and an IPlayerController, takes updates as
 * Port.ISerializer, and unbinds.
 */
using System;
using System.Collections;


namespace Wild
{
    public interface IPlayerController
    {
        bool IsLocal { get; }
        void AddFocus( string id );
        void RemoveFocus( string id );
        void DoAction( PlayerAction action );
    }


    internal interface _IPlayerController : IPlayerController
    {
        bool TryGetView<T>( string id, out T view ) where T : IView;
        bool TryGetController<T>( string id, out T controller ) where T : IController;
    }


    public interface IPlayerOutput
    {
        void UpdateData( string key, Port.ISerializer data );
    }


    /// <summary>
    /// Unknown is 0, so a default PlayerAction is Unknown.
    /// </summary>
    public enum PlayerAction
    {
        Unknown = 0,
        BecomePresenter = 1,
        StopPresenting = 2,
    }


    internal interface IClient
    {
        bool Active { get; }
        event Action<bool> OnActiveStateChanged;
    }


    /// <summary>
    /// Active is set-only here, whereas IClient exposes it get-only with an Action&lt;bool&gt;
    /// change event.
    /// </summary>
    internal interface IServiceComponent
    {
        bool Active { set; }
    }


    internal interface IUIViewContext
    {
        string id { get; }
        bool interactable { get; }
        IFacetRegistry facetRegistry { get; }
        void AddFocus( string focusId );
        void RemoveFocus( string focusId );
        bool TryGetView<T>( string id, out T view ) where T : IView;
        bool TryGetController<T>( string id, out T controller ) where T : IController;
    }


    /// <summary>
    /// Public, unlike IDynamicVC, and binds with an id alone.
    /// </summary>
    public interface IDynamicController
    {
        DynamicVCSerializer data { get; }
        void Bind( string id );
        void Unbind();
    }


    internal interface IDynamicVC
    {
        void Bind( string id, IFacetRegistry facetRegistry, IPlayerController playerController );
        void UpdateData( Port.ISerializer data );
        void Unbind();
        void SetPivot( UnityEngine.Vector2 pivot );
    }


    public interface ICoroutineRunner
    {
        /// <summary>
        /// Returns a Port.ICancelable for the coroutine started from the given enumerator.
        /// </summary>
        Port.ICancelable StartCoroutine( IEnumerator enumerator );
    }
}
