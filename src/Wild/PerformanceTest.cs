#if UNITY_EDITOR
using Jalvofen;
using UnityEditor;
#endif
using UnityEngine;

namespace Wild
{
  public class PerformanceTest : WildspaceComponent
  {
  }
}
