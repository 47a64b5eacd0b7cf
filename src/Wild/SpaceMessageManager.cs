/*
 * Relays per-space events between local code and other clients through crowd notifications. Init
 * must run first, because both the topic and the local handler name come from controller.id. The
 * local "ws_SpaceMessage_<id>" handler packs the event key, focus id and args into a JSON object
 * and notifies the crowd on the space's topic. The "_crowdnotified" handler accepts only that
 * topic, unpacks the JSON and re-sends it locally on a key built from the event and the focus id.
 * OnDestroy removes both handlers by the same names and delegate types.
 */
using Port.Msg;
using Port;
using SimpleJSON;
using Wild;
using static Wild.SpaceMessage.Events;

namespace Wild
{
    public class SpaceMessageManager : WildspaceComponent
    {
        /// <summary>
        /// Listeners subscribe per event and per focus. With eventKey "move" and focusId "42", the
        /// key is "SpMsg__move_42", since the prefix already ends in an underscore.
        /// </summary>
        public static string GetSpaceMessageKey(string eventKey, string focusId)
        {
            return SpaceMessageRecievedKey + "_" + eventKey + "_" + focusId;
        }

        private SpaceController controller;

        /// <summary>
        /// Built again on each access from controller.id, so for id "abc" both sending and
        /// filtering use "SeSpMsg__abc".
        /// </summary>
        private string notifyTopic { get { return SendSpaceMessageKey + "_" + controller.id; } }

        public void Init(SpaceController controller)
        {
            this.controller = controller;
            port.msg.Add($"ws_SpaceMessage_{controller.id}", (Router.Handler<string, string, JSONNode>) SendSpaceMessage );
            port.msg.Add("_crowdnotified", (Router.Handler<CrowdNotified>) OnMessageRecieved );
        }

        private void OnDestroy()
        {
            port.msg.Remove($"ws_SpaceMessage_{controller.id}", (Router.Handler<string, string, JSONNode>) SendSpaceMessage );
            port.msg.Remove("_crowdnotified", (Router.Handler<CrowdNotified>) OnMessageRecieved );
        }

        private void SendSpaceMessage(string eventKey, string focusId, JSONNode json)
        {
            // Starts from an empty object and nests the caller's JSON unchanged under "args".
            JSONNode node = JSONNode.Parse( "{}" );

            node[ "id" ] = focusId;
            node[ "key" ] = eventKey;
            node[ "args" ] = json;

            port.NotifyCrowd( notifyTopic, node.ToString() );
        }

        private void OnMessageRecieved(CrowdNotified notified)
        {
            // "_crowdnotified" carries every crowd notification, so topics for other spaces or
            // other uses are dropped here.
            if ( notified.Topic != notifyTopic ) return;

            JSONNode notifyNode = JSONNode.Parse( notified.Message );

            string focusId = notifyNode[ "id" ].Value;
            string eventKey = notifyNode[ "key" ].Value;
            JSONNode args = notifyNode[ "args" ];

            // The event key and the focus id are passed again as arguments, so one handler can
            // serve several keys and still tell them apart.
            port.msg.Send( GetSpaceMessageKey(eventKey, focusId), eventKey, focusId, args );
        }
    }
}
