/*
 * Holds the short string keys under which a person's data entries are addressed. They cover the
 * head and both hands with matching _SP keys, the name, platform, color, voice info, permissions
 * and settings entries, a tool key per device plus tool settings, and the room, focus and avatar
 * entries. Every key in the class is a distinct string.
 */
namespace Wild
{
    using Port;
    using UnityEngine;

    public class Person
    {
        #region CONSTANTS

        #region DATA

        public const string HEAD = "H";
        public const string HAND1 = "H1";
        public const string HAND2 = "H2";
        public const string HEAD_SP = "Hs";
        public const string HAND1_SP = "H1s";
        public const string HAND2_SP = "H2s";
        
        public const string NAME = "N";
        public const string PLATFORM = "P";
        public const string COLOR = "C";
        public const string VOICE_INFO = "Vi";
        public const string PERMISSIONS = "Pr";
        public const string AUDIO_SETTINGS = "As";
        public const string GENERAL_SETTINGS = "Gs";
        public const string GRAB_SETTINGS = "GRs";

        #region TOOLS
        /// <summary>
        /// Tool keys follow the device constants: T1 for hand 1, T2 for hand 2, T3 for the head.
        /// </summary>
        public const string TOOL_HAND1 = "T1"; 
        public const string TOOL_HAND2 = "T2";
        public const string TOOL_HEAD = "T3";
        public const string TOOL_SETTINGS = "Ts";
        #endregion

        public const string ROOM = "R";
        public const string FOCUS = "F";
        public const string AVATAR = "A";

        #endregion

        #endregion
    }
}
