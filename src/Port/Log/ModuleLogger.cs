/*
 * Wraps a CompositeLogger and keeps its own copy of the enabled module mask for Accept, forwarding
 * logging, target and module queries straight to the wrapped logger. The mask starts as the
 * logger's full module set and is replaced whenever SetModulesFor is called.
 */
namespace Port.Log
{
  /// <summary>
  /// ModuleLogger adds a Modules dimension to a CompositeLogger.
  /// </summary>

  internal class ModuleLogger
  {
    private readonly CompositeLogger logger;

    internal Modules modules { get; set; }

    internal ModuleLogger(CompositeLogger logger)
    {
      this.logger = logger;
      modules = logger.AllModules();
    }

    internal void Close()
    {
      logger.Close();
    }

    internal Modules GetModulesFor(string key)
    {
      return logger.GetModulesFor(key);
    }

    internal void SetModulesFor(string key, Modules m)
    {
      // The local mask takes m whatever the key is, so Accept follows the last call.
      modules = m;
      logger.SetModulesFor(key, m);
    }

    internal void PrintModules()
    {
      logger.PrintModules();
    }

    /// <summary>
    /// A None module is always accepted; otherwise a message passes when its bits overlap the mask,
    /// so a mask holding two modules accepts a message tagged with either one.
    /// </summary>
    public bool Accept(Modules m)
    {
      if (m == Modules.None)
      {
        return true;
      }
      return (modules & m) != Modules.None;
    }

    public bool HasTarget(LogTargets t)
    {
      return logger.HasTarget(t);
    }

    public void SetLogger(string key, bool enabled)
    {
      logger.SetLogger(key, enabled);
    }

    public void Flush()
    {
      logger?.Flush();
    }

    internal void LogM(Modules m, object obj1)
    {
      logger.LogM(m, obj1, null, null);
    }

    internal void LogM(Modules m, object obj1, object obj2)
    {
      logger.LogM(m, obj1, obj2, null);
    }

    internal void LogM(Modules m, object obj1, object obj2, object obj3)
    {
      logger.LogM(m, obj1, obj2, obj3);
    }

    internal void Log(string message, Modules m)
    {
      LogM(m, message, null, null);
    }

    internal void Log(string message)
    {
      logger.Log(message);
    }

    internal void LogError(string message)
    {
      logger.LogError(message);
    }
  }
}
