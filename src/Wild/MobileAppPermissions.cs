/*
 * Reports and requests the webcam and microphone authorizations together. GetPermissionLevel is
 * GRANTED only when both are held, and a static flag set by RequestAllPermissions tells a refused
 * request apart from one never made.
 */
using System.Linq;
using UnityEngine;

namespace Wild
{
    // The camera and microphone permissions the AR (phone) app needs, asked through Unity's user authorization.
    public static class MobileAppPermissions
    {
        public enum PermissionLevel
        {
            NOT_DETERMINED,
            DENIED,
            GRANTED
        }

        static readonly UserAuthorization[] needed = { UserAuthorization.WebCam, UserAuthorization.Microphone };
        static bool requested;

        public static string RunDllCheck()
        {
            return "UnityEngine.Application user authorization";
        }

        public static PermissionLevel GetPermissionLevel()
        {
            if (needed.All(Application.HasUserAuthorization))
            {
                return PermissionLevel.GRANTED;
            }
            // The flag lives only for this run, so after a restart it reads NOT_DETERMINED until a
            // new request, even if access was refused earlier.
            return requested ? PermissionLevel.DENIED : PermissionLevel.NOT_DETERMINED;
        }

        public static void RequestAllPermissions()
        {
            requested = true;
            foreach (var mode in needed)
            {
                Application.RequestUserAuthorization(mode);
            }
        }

        public static void OpenSettingsPage()
        {
            Application.OpenURL("app-settings:");
        }
    }
}
