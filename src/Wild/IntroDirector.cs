using Port;
using UnityEngine;
using UnityEngine.Playables;
using static Wild.Logger;
//using static Wild.Fmm;
//using static Wild.Core;

namespace Wild
{
  /// <summary>
  /// Empty: all behaviour comes from WildspaceComponent.
  /// </summary>
  public class IntroDirector : WildspaceComponent
  {
  }
}
