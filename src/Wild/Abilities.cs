/*
 * Declares the interaction contracts that scene objects can implement. IAbility carries a focus
 * list, an enabled flag and two matching sets of enter, stay and exit callbacks, one for
 * Triggerable and one for TriggerController; IGrabbable and ISpaceObjectAbility extend it.
 * IGrabbable, IGroupable and IPaintable each declare IsInteractable(CursorController) and
 * isLocked, so one class can implement several of them with shared members. IHighlightable extends
 * IFacet, the type that IFacetRegistry registers and unregisters.
 */
using System.Collections.Generic;
using UnityEngine;


namespace Wild
{
    public interface IAbility
    {
        /// <summary>
        /// Typed as IList, so callers can read the focused triggerables and also change the list
        /// through it.
        /// </summary>
        IList<Triggerable> focus { get; }
        bool enabled { get; set; }
        bool isViewerEditable { get; }
        void OnFocusEnter( Triggerable trigger );
        void OnFocusStay( Triggerable trigger );
        void OnFocusExit( Triggerable trigger );
        void OnTriggerCtrlEnter( TriggerController trigger );
        void OnTriggerCtrlStay( TriggerController trigger );
        void OnTriggerCtrlExit( TriggerController trigger );
    }


    public interface IEnterable
    {
        void OnTriggerCtrlEnterBounds( TriggerController trigger );
        void OnTriggerCtrlExitBounds( TriggerController trigger );
    }


    public interface IGrabbable : IAbility
    {
        string abilityId { get; }
        string tag { get; }
        bool dragging { get; }
        bool rumbleOnFocus { get; }
        bool isLocked { get; }
        /// <summary>
        /// Takes the cursor as an argument, so an object can answer differently for different
        /// cursors.
        /// </summary>
        bool IsInteractable( CursorController cursor );
        void Setup( CursorController cursor, AxisConstraints axis );
        /// <summary>
        /// The three cursor callbacks return bool, while the three grab callbacks below return
        /// nothing.
        /// </summary>
        bool OnCursorEnter( CursorController cursor );
        bool OnCursorHold( CursorController cursor );
        bool OnCursorExit( CursorController cursor );
        void OnGrabDown( CursorController cursor );
        void OnGrabHold( CursorController cursor );
        void OnGrabUp( CursorController cursor );
        void OnLayerJump( string layerKey );
        void CancelGrab();
    }


    public interface IGroupable
    {
        Port.Content3d content { get; }
        Port.Content3d groupableContent { get; }
        Bounds bounds { get; }
        Transform transform { get; }
        bool IsInteractable( CursorController cursor );
        bool isLocked { get; }
    }


    public interface IPaintable
    {
        bool IsInteractable( CursorController cursor );
        bool isLocked { get; }
        /// <summary>
        /// materialId is optional, so a call may pass a color alone; the result is a list with one
        /// PaintResults type per entry.
        /// </summary>
        List<PaintResults> Paint( Color color, string materialId = "" );
        Color currentColor { get; }
        string currentMaterialId { get; }
        Port.ContentPainted paintContent { get; }
    }


    public interface IPointerRayAbility
    {
        void OnPointerRayEnter( TriggerController cursor );
        void OnPointerRayStay( TriggerController cursor );
        void OnPointerRayExit( TriggerController cursor );
        /// <summary>
        /// Each of the four press callbacks has button defaulting to 0, so single-button callers
        /// may leave it out.
        /// </summary>
        void OnPointerDown( TriggerController cursor, int button = 0 );
        void OnPointerHeld( TriggerController cursor, int button = 0 );
        void OnPointerClick( TriggerController cursor, int button = 0 );
        void OnPointerUp( TriggerController cursor, int button = 0 );
        bool ShowCursor { get; }
    }


    public interface ISpaceObject
    {
        Transform spaceT { get; }
        Bounds localBounds { get; }
        Bounds GetBounds();
    }


    public interface ISpaceObjectAbility : IAbility
    {
        /// <summary>
        /// Receives two Content3d values and the ISpaceObject in a single call.
        /// </summary>
        void Init( Port.Content3d content, Port.Content3d link3d, ISpaceObject so );
    }


    public interface IFacet
    {
        string facetId { get; }
    }


    /// <summary>
    /// Internal while IFacet and IHighlightable are public, so only this assembly can register or
    /// unregister facets.
    /// </summary>
    internal interface IFacetRegistry
    {
        void RegisterFacet( IFacet facet );
        void UnregisterFacet( IFacet facet );
    }


    public interface IHighlightable : IFacet
    {
        void Increment( HighlightState state );
        void Decrement( HighlightState state );
    }
}
