using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Port;
using Port.Msg;
//using static Wild.Fmm;
//using static Wild.Core;
//using static Wild.LoggerMessages;
using Jalvofen;
using Wild.Native;
using static Wild.Logger;

namespace Wild
{
  /// <summary>
  /// Has no members of its own; all of its behaviour comes from WildspaceComponent.
  /// </summary>
  public class Recorder : WildspaceComponent
  {
  }
}
