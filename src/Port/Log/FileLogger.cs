/*
 * Sends log lines through a queue to a background thread, which appends them with a timestamp to a
 * new text file under a given directory. The constructor starts the thread only when a path is
 * given. Log pushes onto the shared Shuttle and signals the AutoResetEvent; the thread drains the
 * queue, runs each line through the optional FilterBlock and writes it. Close cancels the token,
 * signals the event so a waiting thread wakes, and joins the thread. The consuming flag decides
 * whether Log queues at all, so lines are dropped while no thread is running.
 */
using Port.Async;
using Port.Lifecycle;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Port.Log
{
  /// <summary>
  /// Logger that writes to a file.
  /// This class starts a thread to consume log messages and write to a file.
  /// </summary>
  ///
  /// In terms of implementation, this thread must never lock or do compound operations involving Atomic<> values.
  /// The reason for this is that the Mono implementation, which is the default for Unity, does not support
  /// ReadWriteLock and even if it did, this thread is likely to be briefly blocked.

  internal class FileLogger : ILogger, ICloser
  {
    public const string Key = "file";

    /// <summary>
    /// State shared between callers' threads and the writer thread, all of it created before the
    /// thread starts.
    /// </summary>
    private class ThreadData
    {
      public readonly string env;
      public readonly string version;
      public string path;
      public readonly FilterBlock filterBlock;

      public readonly Shuttle<string> input = new Shuttle<string>();
      public readonly CancellationTokenSource ctsource = new CancellationTokenSource();
      /// <summary>
      /// Set true in the constructor before the thread starts, so lines logged before Runner begins
      /// are still queued, and set false when Runner exits for any reason.
      /// </summary>
      public AtomicBool consuming = new AtomicBool();
      /// <summary>
      /// Auto-reset, so a Set made while the thread is busy writing stays signalled and the next
      /// WaitOne returns at once, and no wakeup is lost.
      /// </summary>
      public readonly EventWaitHandle waiter = new AutoResetEvent(false);

      public ThreadData(ApiArgs args, string path, FilterBlock filterBlock)
      {
        env = args.reportEnvironment;
        version = args.reportRelease;
        this.path = path;
        this.filterBlock = filterBlock;
      }
    }

    private readonly ThreadData data;
    private Thread thread;

    public FileLogger(ApiArgs args, string path, FilterBlock fb)
    {
      data = new ThreadData(args, path, fb);
      // With a null or empty path no thread is made and consuming stays false, so Log drops
      // everything and Close returns at once.
      if (!string.IsNullOrEmpty(path))
      {
        data.consuming.SetToTrue();
        thread = new Thread(() => { Runner(data); });
        thread.Start();
      }
    }

    public void Log(string message)
    {
      Log(message, null);
    }

    public void Log(string message, object context)
    {
      if (data.consuming.isTrue)
      {
        // Pushed before the Set so the woken thread finds the line waiting.
        data.input.Push(message);
        data.waiter.Set();
      }
    }

    public void Close()
    {
      if (thread == null)
      {
        return;
      }

      try
      {
        data.ctsource.Cancel();
        // Cancelling alone would not wake a thread blocked in WaitOne, so the event is signalled
        // too; Join then waits for the final filter flush and for the file to close.
        data.waiter.Set();
        thread.Join();
        thread = null;
      }
      catch (Exception) { }
    }

    private static void Runner(ThreadData data)
    {
      try
      {
        data.consuming.SetToTrue();
        string serial = AllowList.AllowedName(null); // Best to use null in this instance
        if (string.IsNullOrEmpty(serial))
        {
          serial = "noname";
        }
        // Creates the directory if it is absent; a failure here or in opening the file lands in
        // the catch below and ends logging.
        Directory.CreateDirectory(data.path);
        DateTime now = DateTime.Now;
        string nowstr = now.ToString("yyyy-MM-dd_HH-mm-ss");
        // The name has the form vr_<yyyy-MM-dd_HH-mm-ss>_<serial>.txt, with serial falling back to
        // noname, so each run gets its own file.
        string filepath = Path.Combine(data.path, "vr_" + nowstr + "_" + serial + ".txt");
        using (var tw = new StreamWriter(filepath))
        {
          // Header lines go in before any queued message.
          HandleMessage("Mac=" + AllowList.MacAddress() + " Logid=" + Experimental.Logid, tw);
          if (!string.IsNullOrEmpty(data.env))
          {
            HandleMessage("Environment=" + data.env, tw);
          }
          if (!string.IsNullOrEmpty(data.version))
          {
            HandleMessage("Version=" + data.version, tw);
          }
          RunnerLoop(data, tw);
        }
      }
      catch (Exception) { }
      // From here on Log stops queueing.
      data.consuming.SetToFalse();
    }

    private static void RunnerLoop(ThreadData data, TextWriter w)
    {
      CancellationToken ctoken = data.ctsource.Token;
      List<string> entries = new List<string>();
      while (!ctoken.IsCancellationRequested)
      {
        data.input.PopTo(entries, true);

        if (entries.Count > 0)
        {
          foreach (var val in entries)
          {
            // A line the filter accepts is held back and counted. Any other line first flushes the
            // held counts and is then written, so a burst of noisy lines shows up as one count
            // just ahead of the next ordinary line.
            if (data.filterBlock == null || !data.filterBlock.Accept(val))
            {
              data.filterBlock?.Flush(w);
              HandleMessage(val, w);
            }
          }
          // Flushed per batch so the file is current while the thread waits.
          w.Flush();
        }

        data.waiter.WaitOne();
      }

      // Writes the counts still held when cancellation ends the loop.
      data.filterBlock?.Flush(w);
    }

    private static void HandleMessage(string msg, TextWriter w)
    {
      try
      {
        DateTime now = DateTime.Now;
        // Each line is prefixed with local time to seven fractional-second digits; a write failure
        // loses only that line.
        string nowstr = now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
        w.WriteLine(nowstr + " " + msg);
      }
      catch (Exception) { }
    }
  }

}
