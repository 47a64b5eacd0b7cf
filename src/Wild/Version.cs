/*
 * Captures Application.version once, in the static constructor, as userVersion.
 */
using UnityEngine;

namespace Wild
{
  public static class Version
  {
    public static readonly string userVersion;

    static Version()
    {
      userVersion = Application.version;
    }
  }
}
