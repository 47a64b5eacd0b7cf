/*
 * Sync tokens in MQTT style: "/" separates levels, "#" matches all remaining levels and "+"
 * matches exactly one. PersonUpdatedBytes here is pupdb, not the mupdb used in Mqtt.
 */
namespace Port.Strings
{
    public static class Sync0
    {
        //category
        public const string Add = "add";
        public const string Control = "control";
        public const string PersonUpdatedBytes = "pupdb";
        public const string Remove = "remove";
        public const string Sep = "/";
        public const string Sync = "sync";
        public const string Voice = "voice";
        public const string WildcardMulti = "#";
        public const string WildcardSingle = "+";
    }
}
