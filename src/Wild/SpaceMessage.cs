/*
 * Holds the prefix strings that SpaceMessageManager uses to build its send topic and its receive
 * keys.
 */
using Port;
using Port.Msg;

namespace Wild
{
    public class SpaceMessage : WildspaceComponent
    {
        public class Events
        {
            public const string SendSpaceMessageKey = "SeSpMsg_";
            public const string SpaceMessageRecievedKey = "SpMsg_";
        }
    }
}
