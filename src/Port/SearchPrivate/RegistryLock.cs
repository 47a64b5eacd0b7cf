/*
 * Runs callers' actions against one private Registry under a ReaderWriterLock, so reads can run
 * side by side while a write is exclusive.
 */
using System;
using System.Threading;

namespace Port.SearchPrivate
{
  /// <summary>
  /// RegistryLock synchronizes access to a Registry.
  /// </summary>

  internal class RegistryLock
  {
    private const int timeOut = 5000;
    private readonly ReaderWriterLock rwl = new ReaderWriterLock();
    private readonly Registry registry = new Registry();

    public bool Read(Action<Registry> a)
    {
      try
      {
        // Waits up to 5000 ms. On timeout, or if the action throws, the exception is swallowed and
        // false is returned, so callers must check the result.
        rwl.AcquireReaderLock(timeOut);
        try
        {
          a(registry);
          return true;
        }
        finally
        {
          // Released in finally even when the action throws.
          rwl.ReleaseReaderLock();
        }
      }
      catch (Exception) { }
      return false;
    }

    public bool Write(Action<Registry> a)
    {
      try
      {
        rwl.AcquireWriterLock(timeOut);
        try
        {
          a(registry);
          return true;
        }
        finally
        {
          rwl.ReleaseWriterLock();
        }
      }
      catch (Exception) { }
      return false;
    }
  }
}
