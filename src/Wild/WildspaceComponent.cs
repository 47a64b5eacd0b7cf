/*
 * Base MonoBehaviour that exposes the shared port and material pack, with helpers to subscribe to
 * and send space messages over port.msg.
 */
using UnityEngine;
using Port;

namespace Wild
{
	public class WildspaceComponent : MonoBehaviour
	{
		public Api port { get { return Wildspace.port; } }
		public MaterialPack materialPack { get { return Wildspace.currentMaterials; } }

		/// <summary>
		/// The handler is registered under the key built from eventKey and focusId; removal must
		/// pass the same pair and the same handler.
		/// </summary>
		protected void ListenToSpaceMessage(string eventKey, string focusId, Port.Msg.Router.Handler<string, string, SimpleJSON.JSONNode> OnMessageRecieved)
		{
			port.msg.Add<string, string, SimpleJSON.JSONNode>(SpaceMessageManager.GetSpaceMessageKey(eventKey, focusId), OnMessageRecieved);
		}

		protected void RemoveListenToSpaceMessage(string eventKey, string focusId, Port.Msg.Router.Handler<string, string, SimpleJSON.JSONNode> OnMessageRecieved)
		{
			port.msg.Remove<string, string, SimpleJSON.JSONNode>(SpaceMessageManager.GetSpaceMessageKey(eventKey, focusId), OnMessageRecieved);
		}

		protected void SendSpaceMessage(string spaceId, string eventKey, string focusId, Port.ISerializer data)
		{
			SendSpaceMessage(spaceId, eventKey, focusId, data.SerializeToJson(null));
		}

		/// <summary>
		/// Sends on the channel "ws_SpaceMessage_" plus spaceId; the ISerializer overload first
		/// converts data to JSON.
		/// </summary>
		protected void SendSpaceMessage(string spaceId, string eventKey, string focusId, SimpleJSON.JSONNode data)
		{
			port.msg.Send("ws_SpaceMessage_" + spaceId, eventKey, focusId, data);
		}
	}
}
