/*
 * UI command names in lowercase snake case. Request, response and change messages share a stem and
 * add _req, _resp or _change, and the URL macros at the end all start with macro/.
 */
namespace Port.Strings
{
    public static class UiCmd
    {
        /// <summary>
        /// The app-started pair breaks the pattern: the request is the bare stem appstarted, and
        /// only the response adds _resp.
        /// </summary>
        public const string AppStartedRequest = "appstarted";
        public const string AppStartedResponse = "appstarted_resp";
        public const string ChangeTeam ="change_team";
        public const string CloseImport = "close_import";
        public const string ConnectionQualityChange = "con_quality_change";
        public const string ConnectionQualityRequest = "con_quality_req";
        public const string ConnectionQualityResponse = "con_quality_resp";
        public const string Export = "export";
        public const string ExportComments = "export_comments";
        public const string LocateContent = "locatecontent";
        /// <summary>
        /// login is also the stem of login_req and login_resp, so matching must compare whole
        /// strings. loginstate is a separate stem with no underscore after login.
        /// </summary>
        public const string Login = "login";
        public const string LoginRequest = "login_req";
        public const string LoginResponse = "login_resp";
        public const string LoginStateChange = "loginstate_change";
        public const string LoginStateRequest = "loginstate_req";
        public const string LoginStateResponse = "loginstate_resp";
        public const string Logout = "logout";
        public const string MixpanelPerson = "mixpanel_person";
        public const string MixpanelTrack = "mixpanel_track";
        public const string Navigation = "navigation";
        public const string OpenImport = "open_import";
        /// <summary>
        /// open_import2d and open_import3d both extend open_import, which is a leading part of
        /// each.
        /// </summary>
        public const string OpenImport2d = "open_import2d";
        public const string OpenImport3d = "open_import3d";
        public const string OpenSpace = "open_space";
        public const string OpenUrl = "open_url";
        public const string QuitRequest = "quit_req";
        public const string ReplaceAsset = "replace_asset";
        public const string ReplaceSpace = "replace_space";
        public const string Unauthorized = "unauthorized";

        // URL macros
        public const string UrlMailSupport = "macro/mailsupport";
        /// <summary>
        /// This value extends macro/mailsupport, so prefix matching would confuse the two macros.
        /// </summary>
        public const string UrlMailSupportNewTeam = "macro/mailsupportnewteam";
        public const string UrlPrivacy = "macro/privacy";
        public const string UrlSso = "macro/sso";
        public const string UrlTerms = "macro/terms";
    }
}
