using Libonati;
using Port;
using Port.Msg.Router;
using UnityEngine;
using HandStateMachine = Libonati.StateMachine<Port.Tool.Mode, Wild.ToolVCManager>;

namespace Wild
{
    public class ARFloor : MonoBehaviour
    {
    }
}
