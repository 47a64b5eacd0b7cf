/*
 * MQTT string tokens: message kinds, topic parts, a "/" separator and a "+" wildcard, listed
 * mostly alphabetically. Several short kinds are leading parts of longer ones, so only
 * whole-string matches tell them apart.
 */
namespace Port.Strings
{
    public static class Mqtt
    {
        /**
         * Kind
         */

        public const string Activity = "activity";
        public const string AddPerson = "addp";
        public const string AnnouncePerson = "announcep";
        public const string AnnounceYourself ="announceyou";
        public const string ApiVersion = "v1";
        public const string Child = "c";
        public const string Cmd = "cmd";
        public const string Content = "content";
        public const string ContentUpdate = "cu";
        public const string Create = "create";
        /// <summary>
        /// Delete is del and DeleteAttributes is dela, so a starts-with test on del would match
        /// both.
        /// </summary>
        public const string Delete = "del";
        public const string DeleteAttributes = "dela";
        public const string DeviceMessage = "devmsg";
        public const string DevicePrivateMessage = "devpmsg";
        public const string Entity = "entity";
        public const string LicenseRemoved = "licrem";
        public const string LicenseSet = "licset";
        public const string Locked = "lock";
        public const string Members = "members";
        /// <summary>
        /// One is the MQTT single-level wildcard. In a subscription filter it matches exactly one
        /// level, so a/+/c matches a/b/c but neither a/b/d/c nor a/c.
        /// </summary>
        public const string One = "+";
        public const string Party = "party";       
        /// <summary>
        /// mupd is a leading part of mupdb and mupdz, while puv, the fourth person-update kind,
        /// shares no prefix with them.
        /// </summary>
        public const string PersonUpdated = "mupd";
        public const string PersonUpdatedBytes = "mupdb";
        public const string PersonUpdatedVbin = "puv";
        public const string PersonUpdatedZipped = "mupdz";

        public const string Put = "put";
        public const string Q0 = "q0";
        public const string Q1 = "q1";
        public const string Refresh = "refresh";
        public const string RemovePerson = "remp";
        public const string RequestPersonChannels = "reqpc";
        //value
        public const string Resource = "resource";
        public const string RolesChanged = "rc";
        public const string SdkSpeechResponse = "sdk_speech_resp";
        public const string Self = "s";
        /// <summary>
        /// MQTT splits topics into levels at "/", and Sync0.Sep holds the same value.
        /// </summary>
        public const string Sep = "/";
        public const string Session = "session";
        public const string SetMetadata = "setmd";
        public const string Share = "share";
        public const string SpaceQ0 = "space0";
        public const string SpaceQ1 = "space1";
        public const string Team = "team";
        public const string Teams = "teams";
        public const string Undelete = "udel";
        public const string Unlocked = "unlock";
        public const string Update = "upd";
        public const string User = "user";
        public const string Users = "users";
        public const string Voice = "voice";
    }
}
