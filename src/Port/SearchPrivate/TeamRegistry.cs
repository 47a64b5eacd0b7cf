using System.Collections.Generic;

namespace Port.SearchPrivate
{
  /// <summary>
  /// TeamRegistry is a RegistryLock Registry.
  /// </summary>

  internal class TeamRegistry
  {
    /// <summary>
    /// Maps contentid to the text that search filters are run against.
    /// </summary>
    public readonly Dictionary<string, string> records = new Dictionary<string, string>();
  }
}
