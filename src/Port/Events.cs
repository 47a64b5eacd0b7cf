/*
 * Public event-name constants, each formed at compile time by joining the shared "_" prefix to a
 * short tag, so ContentCreated is "_cntcre".
 */
namespace Port
{
    public static class Events
    {
        /// <summary>
        /// Changing this prefix changes every name below. Because the values are const, they are
        /// copied into callers at compile time, so other assemblies keep the old strings until they
        /// are rebuilt.
        /// </summary>
        private const string prefix = "_";
        public const string ContentCreated = prefix + "cntcre";
        /// <summary>
        /// The tags cntupd, cntdel and userupd also appear in InternalEvents. There the "[" prefix,
        /// instead of "_", is the only difference that keeps the names distinct.
        /// </summary>
        public const string ContentUpdated = prefix + "cntupd";
        public const string ContentDeleted = prefix + "cntdel";
        public const string CrowdNotified = prefix + "crowdnotified";
        public const string CrowdManaged = prefix + "crowdman";
        public const string DirectMessage = prefix + "dmsg";
        public const string DownloadProgress = prefix + "downloadprogress";
        public const string SharingManaged = prefix + "sharingmanaged";
        public const string EnterSpace = prefix + "enterspace";
        public const string EnterSpaceError = prefix + "enterspaceerr";
        public const string LeaveSpace = prefix + "leavespace";
        public const string SpaceReady = prefix + "spaceready";
        public const string ExitSpace = prefix + "exitspace";
        public const string TeamSelected = prefix + "teamselected";
        public const string UserUpdated = prefix + "userupd";
        public const string CheckUsernameState = prefix + "checkusernamest";
        public const string SignUpState = prefix + "signupst";
        public const string TeamManaged = prefix + "teamman";
        public const string Voice = prefix + "voice";
        public const string SpeechToText = prefix + "speech2txt";
        public const string Error = prefix + "error";
    }
}
