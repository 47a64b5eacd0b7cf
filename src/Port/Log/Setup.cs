using Port.Exp;
using System;

namespace Port.Log
{
  /// <summary>
  /// Setup was created so api.cs could be smaller.
  /// </summary>

  internal static class Setup
  {
    /// <summary>
    /// Make a logger.
    /// This routine used to simply return suggested,
    /// which made for a confusing composition.
    /// It is now "hard-coded" for file.
    /// </summary>
    /// <param name="suggested">Suggested logger.
    /// This routine might return a different instance if logging to a file is enabled.</param>
    /// <param name="modules">Module filters are translated into the output ModuleLogger.</param>
    /// <param name="args">Args may contain the reportEnvironment and reportRelease fields.</param>
    /// <returns></returns>
    internal static ModuleLogger Make(ILogger suggested, Modules modules, ApiArgs args)
    {
      // The suggested logger receives the caller's module mask.
      CompositeLogger logger = new CompositeLogger();
      if (suggested != null)
      {
        logger.Add(modules, suggested, null);
      }
      string sVal = Environment.GetEnvironmentVariable("BRILATO_VR_LOGGING");
      string pVal = Environment.GetEnvironmentVariable("BRILATO_VR_LOGPATH");
      // A file logger is added only when BRILATO_VR_LOGPATH is non-empty and AllowList allows the
      // suggested logger. It also turns on DeepLogging. BRILATO_VR_LOGGING selects the file
      // logger's modules.
      if (!string.IsNullOrEmpty(pVal))
      {
        if (AllowList.IsAllowed(suggested))
        {
          Experimental.DeepLogging = true;
          logger.Add(GetModules(sVal), new FileLogger(args, pVal, NewFilterBlock()), FileLogger.Key);
        }
      }
      return new ModuleLogger(logger);
    }

    /// <summary>
    /// Reads semicolon-separated Modules names: "X;Y" gives X|Y. Names that Enum.TryParse rejects
    /// are skipped. Empty input, or input with no valid name, gives All.
    /// </summary>
    private static Modules GetModules(string s)
    {
      if (string.IsNullOrEmpty(s))
      {
        return Modules.All;
      }
      var names = s.Split(new char[] { ';' });
      if (names == null || names.Length < 1)
      {
        return Modules.All;
      }
      Modules modset = Modules.None;
      foreach (var name in names)
      {
        Modules val;
        if (Enum.TryParse(name, out val))
        {
          modset |= val;
        }
      }
      if (modset == Modules.None)
      {
        modset = Modules.All;
      }
      return modset;
    }

    /// <summary>
    /// Messages matching these patterns are counted by FilterBlock rather than written line by
    /// line.
    /// </summary>
    private static FilterBlock NewFilterBlock()
    {
      FilterBlock fb = new FilterBlock();
      fb.AddPattern((string msg) => !string.IsNullOrEmpty(msg) && msg.Contains("/mupdb/"));
      fb.AddPattern((string msg) => !string.IsNullOrEmpty(msg) && msg.Contains("/voice/"));
      fb.AddPattern((string msg) => !string.IsNullOrEmpty(msg) && msg.StartsWith("people: PeopleLogic.UpdateMyPersonData() id="));
      fb.AddPattern((string msg) => !string.IsNullOrEmpty(msg) && msg.StartsWith("people: PeopleLogic.UpdatePersonBytes() id="));
      return fb;
    }
  }
}
