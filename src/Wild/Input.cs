/*
 * Declares input contracts. An IButton<T> receives an IButtonAction<T> through SetAction. The
 * action then sees OnBound and OnUnbound for that button, OnDown, OnHeld and OnUp carrying a T, or
 * OnCanceled. The non-generic IButtonAction exposes Priority, so actions of any T can be held
 * together and have it read. Other interfaces cover axes, button state, tracked devices, UI events
 * and virtual-screen cursors.
 */
using System;


namespace Wild
{
    public interface IButtonAction
    {
        int Priority { get; }
    }


    public interface IButtonAction<T> : IButtonAction
    {
        void OnBound( IButton<T> button );
        void OnUnbound( IButton<T> button );
        void OnDown( T value );
        void OnHeld( T value );
        void OnUp( T value );
        void OnCanceled();
    }


    public interface IButton<T>
    {
        string Tooltip { set; }
        /// <summary>
        /// immediately has no default, so every caller states it.
        /// </summary>
        void SetAction( IButtonAction<T> action, bool immediately );
    }


    public interface IInputAxis
    {
        float Value { get; }
    }


    public interface IInputButton
    {
        bool Pressed { get; }
        bool Down { get; }
        bool Up { get; }
    }


    public interface ITrackedDevice
    {
        Wild.VR.DeviceType type { get; }
        Wild.VR.Role role { get; set; }
        bool online { get; }
        bool validPose { get; }
        bool ignoreTransform { get; }
        UnityEngine.Vector3 position { get; }
        UnityEngine.Vector3 velocity { get; }
        UnityEngine.Vector3 angularVelocity { get; }
        UnityEngine.Vector3 forward { get; }
        UnityEngine.Quaternion rotation { get; }
        /// <summary>
        /// amount is optional and defaults to 500.
        /// </summary>
        void Rumble( float amount = 500f );
        /// <summary>
        /// Returns a bool and gives both eye transforms as out values of type TR.
        /// </summary>
        bool TryGetHeadRelativeEyeTransforms( out TR leftEyeTransform, out TR rightEyeTransform );
    }


    internal interface ITrackedDeviceManager
    {
        void OnBeforeDevicesEvent();
        void SendInputEvents();
    }


    /// <summary>
    /// Touch is 0 and None is 5, so a default TouchGesture is Touch, not None.
    /// </summary>
    public enum TouchGesture
    {
        Touch = 0,
        Pinch = 1,
        Rotate = 2,
        Pan = 3,
        Tap = 4,
        None = 5,
    }


    internal interface IUIPointerInput
    {
        void Rumble( int cursorId, float amount );
    }


    public interface IUIEventChannel
    {
        void Send( UIEvent uiEvent );
    }


    /// <summary>
    /// Because None is 0, default(UIEvent) has type None, id 0, zero coords and null data.
    /// </summary>
    public struct UIEvent
    {
        public Type type;
        public int id;
        public UnityEngine.Vector2 coords;
        public object data;

        public enum Type
        {
            None = 0,
            Move = 1,
            Click = 2,
            PointerEnter = 3,
            PointerExit = 4,
            Focused = 5,
            Unfocused = 6,
            Scroll = 7,
        }
    }


    internal interface IVirtualScreen
    {
        /// <summary>
        /// Attach and detach both report through a bool.
        /// </summary>
        bool AttachCursor( IVirtualScreenCursor cursor );
        bool DetachCursor( IVirtualScreenCursor cursor );
    }


    internal interface IVirtualScreenCursor
    {
        event Action<int> OnButtonDown;
        event Action<int> OnButtonUp;
        UnityEngine.Vector2 ScrollRate { get; }
        /// <summary>
        /// The caller supplies the world-to-screen matrix, so the cursor itself holds no screen
        /// mapping.
        /// </summary>
        UnityEngine.Vector2 GetPosition( UnityEngine.Matrix4x4 worldToScreenMatrix );
    }


    /// <summary>
    /// ScrollRate can be both read and set here, while IVirtualScreenCursor exposes it only for
    /// reading.
    /// </summary>
    internal interface IScrollable
    {
        UnityEngine.Vector2 ScrollRate { get; set; }
    }


    /// <summary>
    /// Set-only, so this interface gives no way to read the position back.
    /// </summary>
    internal interface IScrollRectController
    {
        UnityEngine.Vector2 ContentLocalPosition { set; }
    }
}
