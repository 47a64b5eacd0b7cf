/*
 * An empty Unity component with no fields, methods or behaviour.
 */
using Jalvofen;
using Port;
using static Port.Msg.Router;
using UnityEngine;
using HandStateMachine = Jalvofen.StateMachine<Wild.Tool.Mode, Wild.ToolVCManager>;

namespace Wild
{
    public class ARFloor : MonoBehaviour
    {
    }
}
