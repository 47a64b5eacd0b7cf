/*
 * Groups constants and enums under static holder classes, so code refers to them as Portal.State,
 * SpaceObject.Type, WildCamera.Options and so on.
 */
namespace Wild
{
    public static class Portal
    {
        public enum State
        {
            CLOSED = 0,
            OPEN = 1,
            HOVERING = 2,
            GRABBING = 3,
        }
    }


    /// <summary>
    /// AbilityDestroySelName is const, so Wildspace.Events.AbilityDestroyed must itself be a
    /// compile-time constant.
    /// </summary>
    public static class Room
    {
        // route on which a destroyed ability announces itself (IAbility)
        public const string AbilityDestroySelName = Wildspace.Events.AbilityDestroyed;

        /// <summary>
        /// NONE is 3, not 0, so a default ParentState is WORKSHOP.
        /// </summary>
        public enum ParentState
        {
            WORKSHOP = 0,
            SPACE = 1,
            OBJECT = 2,
            NONE = 3,
        }
    }


    public static class SpaceObject
    {
        /// <summary>
        /// Values run from 0 to 10 without gaps, and GROUP is the default.
        /// </summary>
        public enum Type
        {
            GROUP = 0,
            CUBIT = 1,
            PROP = 2,
            MATERIAL = 3,
            CAMERA = 4,
            ANNOTATION = 5,
            SKETCHMESH = 6,
            DISTANCE = 7,
            VALUE = 8,
            BROWSER = 9,
            TABLE = 10,
        }
    }


    /// <summary>
    /// PARABOLA2 is 3 and comes after LEGACY, so ordering by value does not put the two parabola
    /// kinds next to each other.
    /// </summary>
    public enum TeleportCurveType
    {
        PARABOLA = 0,
        FALLOFF = 1,
        LEGACY = 2,
        PARABOLA2 = 3,
    }


    /// <summary>
    /// OFF is 0, so a default TeleportToolState is OFF.
    /// </summary>
    public enum TeleportToolState
    {
        OFF = 0,
        ACTIVE = 1,
        EMPTY = 2,
        INVALID = 3,
        CANCELING = 4,
        TO_WORKSHOP = 5,
    }


    public static class ToolUI
    {
        public enum ToolUIMode
        {
            SINGLE = 0,
            DOUBLE_HORIZONTAL = 1,
            DOUBLE_VERTICAL = 2,
        }
    }


    internal static class WelcomeSpaceVC
    {
        public const string WelcomeSpaceId = "WELCOME";
    }


    public static class WildCamera
    {
        public enum CameraButtonType
        {
            NONE = 0,
            SETTINGS = 1,
            CLOSE = 2,
            SNAPSHOT = 3,
            TAB = 4,
        }

        public static class Events
        {
            /// <summary>
            /// Both event names are literal strings here, whereas Room takes its constant from
            /// Wildspace.Events.
            /// </summary>
            public const string OnCameraOpen = "ws_camOpen";
            public const string SyncCameraButton = "camBtn_";
        }

        public enum Options
        {
            FOV = 0,
            LENS_SHIFT = 1,
            ASPECT = 2,
            GI = 3,
        }
    }
}
