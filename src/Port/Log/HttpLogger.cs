using Port.Async;
using Port.Lifecycle;
using Port.Parse;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Port.Log
{
  /// <summary>
  /// Logger that writes to a HTTP upload.
  /// This class starts a thread to consume log messages and write to a file.
  /// This file is then uploaded periodically and eventually to a web site.
  /// </summary>
  ///
  /// In terms of implementation, this thread must never lock or do compound operations involving Atomic<> values.
  /// The reason for this is that the Mono implementation, which is the default for Unity, does not support
  /// ReadWriteLock and even if it did, this thread is likely to be briefly blocked.

  internal class HttpLogger : ILogger, IFlusher, ICloser
  {
    public const string Key = "http";

    /// <summary>
    /// State shared between the calling threads and the Runner thread.
    /// </summary>
    private class ThreadData
    {
      public readonly Api api;
      public readonly string path;
      public const string fixedFilename = "brilato_remote_logging.txt";

      public readonly Shuttle<string> input = new Shuttle<string>();
      public readonly CancellationTokenSource ctsource = new CancellationTokenSource();
      public AtomicBool consuming = new AtomicBool();
      public readonly EventWaitHandle waiter = new AutoResetEvent(false);

      public ThreadData(Api api)
      {
        this.api = api;
        // The file name is fixed under the temp directory, so every instance of this logger uses
        // the same file.
        path = Path.Combine(Path.GetTempPath(), fixedFilename);
      }
    }

    private readonly ThreadData data;
    private Thread thread;

    private const string Cmd = "tw.cmd:";
    private const string FlushKey = "flush";
    private const string CmdFlush = Cmd + FlushKey;

    public HttpLogger(Api api)
    {
      api.lifecycle.AddCloser(this, -10000);

      data = new ThreadData(api);
      // This is set before the thread starts so that Log calls made right away are queued rather
      // than dropped. Runner sets it again.
      data.consuming.SetToTrue();
      thread = new Thread(() => { Runner(data); });
      thread.Start();
    }

    /// <summary>
    /// Once Runner has exited, consuming is false and messages are dropped. Set wakes RunnerLoop
    /// from WaitOne.
    /// </summary>
    public void Log(string message)
    {
      if (data.consuming.isTrue)
      {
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
        // Cancel must come before Set, so that the woken loop sees cancellation and returns. Join
        // then waits for the thread to end.
        data.ctsource.Cancel();
        data.waiter.Set();
        thread.Join();
        // A null thread turns a second Close, and any later Flush, into a no-op.
        thread = null;
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Send Flush message to consumer.
    /// Only does so if we are running.
    /// </summary>
    public void Flush()
    {
      if (thread == null)
      {
        return;
      }
      // The flush request travels in the message queue. Any queued message that starts with Cmd is
      // treated as a command and never written to the file.
      Log(CmdFlush);
    }

    /// <summary>
    /// Each pass uploads the previous file, then recreates the file and writes to it until a flush
    /// command or cancellation arrives. Any exception ends the thread, and consuming is then
    /// cleared so Log stops queuing.
    /// </summary>
    private static void Runner(ThreadData data)
    {
      data.consuming.SetToTrue();
      try
      {
        CancellationToken ctoken = data.ctsource.Token;
        while (!ctoken.IsCancellationRequested)
        {
          // This runs before the StreamWriter opens, because the StreamWriter overwrites whatever
          // is left in the file.
          FlushFile(data);
          // We know path is valid in this instance.
          using (var tw = new StreamWriter(data.path))
          {
            RunnerLoop(data, tw);
          }
        }
      }
      catch (Exception) { }
      data.consuming.SetToFalse();
    }

    /// <summary>
    /// Write incoming log messages to TextWriter.
    /// When the Flush command is received,
    /// it will stop and return.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="w"></param>
    private static void RunnerLoop(ThreadData data, TextWriter w)
    {
      CancellationToken ctoken = data.ctsource.Token;
      List<string> entries = new List<string>();
      while (!ctoken.IsCancellationRequested)
      {
        bool flush = false;
        data.input.PopTo(entries, true);

        if (entries.Count > 0)
        {
          foreach (var val in entries)
          {
            if (val.StartsWithFast(Cmd))
            {
              string cmd = val.Substring(Cmd.Length);
              if (cmd == FlushKey)
              {
                flush = true;
              }
            }
            else
            {
              HandleMessage(val, w);
            }
          }
          // The writer is flushed once per batch rather than once per message.
          w.Flush();
        }

        // The whole batch is written first, so messages queued in the same batch as the flush
        // command are in the file before it is uploaded.
        if (flush)
        {
          return;
        }

        // AutoResetEvent merges several Sets into one wake-up. Draining the whole queue each time
        // keeps messages from being missed.
        data.waiter.WaitOne();
      }
    }

    private static void HandleMessage(string msg, TextWriter w)
    {
      try
      {
        DateTime now = DateTime.Now;
        string nowstr = now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
        w.WriteLine(nowstr + " " + msg);
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Zips the log as a single entry named from local time (yyyy-MM-dd_HH-mm-ss.fffffff.txt),
    /// queues the zip for upload, and deletes the log.
    /// </summary>
    private static void FlushFile(ThreadData td)
    {
      if (!File.Exists(td.path))
      {
        return;
      }

      try
      {
        FileInfo fi = new FileInfo(td.path);
        // This return also skips the delete below. The StreamWriter then overwrites the empty
        // file.
        if (fi.Length < 1)
        {
          // Nothing to report
          return;
        }

        string zipPath = td.path + ".zip";
        UploadRawFileInput upFile;
        using (FileStream fs = new FileStream(zipPath, FileMode.Create))
        {
          // With leaveOpen true, the archive is disposed first, which writes its directory, and
          // the outer using then closes the stream.
          using (System.IO.Compression.ZipArchive zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create, true))
          {
            DateTime now = DateTime.Now;
            string nowstr = now.ToString("yyyy-MM-dd_HH-mm-ss.fffffff");
            zip.CreateEntryFromFile(td.path, nowstr + ".txt");
          }
        }
        upFile = UploadRawFileInput.NewUserLogFile(zipPath);
        upFile.cleanup = true;
        td.api?.UploadRawFile(upFile);
      }
      catch (Exception ex)
      {
        Api.Logger.Log("HttpLogger.FlushFile() error=" + ex.Message);
      }

      // Always remove the file
      try
      {
        File.Delete(td.path);
      }
      catch (Exception) { }
    }
  }
}
