/*
 * Runs operations on a background thread and hands them back to the owner's thread. PushInput
 * queues an operation and wakes the thread, which calls RunWorker with one ThreadData shared by
 * all operations, then queues the operation for output. Update, called by the owner, runs
 * RunFinished for each completed operation. Operations that throw in RunWorker are logged and
 * never finished.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Port;
using UnityEngine;

namespace Wild
{

  public class Worker
  {
    // It's a wapper around some thread safe queue,
    // such that entering an operation is thread safe.
    public abstract class Operation
    {
      public virtual void RunWorker(ThreadData d) {}
      public virtual void RunFinished() {}
    }
    public class ThreadData
    {
      public readonly Dictionary<string, object> values = 
        new Dictionary<string, object>();
    }
    /// <summary>
    /// A lock-guarded list that PopAll swaps out whole, returning null when nothing was pushed;
    /// null operations are ignored.
    /// </summary>
    private class Shuttle
    {
      private readonly object _lock = new object();
      List<Operation> _list;
      
      public void Push(Operation op)
      {
        if (op == null) return;
        
        lock (_lock)
        {
          if (_list == null)
          {
            _list = new List<Operation>();
          }
          _list.Add(op);
        }
      }

      public List<Operation> PopAll()
      {
        lock (_lock)
        {
          List<Operation> ret = _list;
          _list = null;
          return ret;
        }
      }
    }
    
    private Thread _workThread;
    private volatile bool _running = true;
    /// <summary>
    /// Auto-reset signal: a Set that arrives while the worker is busy is remembered, so the next
    /// WaitOne returns at once and newly pushed work is not missed.
    /// </summary>
    private readonly EventWaitHandle _wait = new AutoResetEvent(false);
    private readonly Shuttle _input = new Shuttle();
    private readonly Shuttle _output = new Shuttle();

    public Worker()
    {
      // Create thread
      _workThread = new Thread(Work);
      _workThread.Start(this);
    }

    /// <summary>
    /// Clearing _running before waking the thread makes the loop exit, and operations still queued
    /// are not run. Exceptions from Set or Join are swallowed.
    /// </summary>
    public void Stop()
    {
      _running = false;
      if (_workThread != null)
      {
        try
        {
          _wait.Set();
          _workThread.Join();
        }
        catch
        {
        }

        _workThread = null;
      }
    }

    public void Update()
    {
      var ops = _output.PopAll();
      if (ops == null) return;

      foreach (var op in ops)
      {
        op.RunFinished();
      }
    }

    public void PushInput(Operation op)
    {
      _input.Push(op);
      _wait.Set();
    }

    void PushOutput(Operation op)
    {
      _output.Push(op);
    }

    public static void Work(object data)
    {
      var w = data as Worker;
      var td = new ThreadData();
      while (w._running)
      {
        var ops = w._input.PopAll();
        w.ProcessAll(w, td, ops);
        
        if (!w._running) break;
        
        w._wait.WaitOne();
      }
    }
    
    private void ProcessAll(Worker w, ThreadData td, List<Operation> ops)
    {
      if (ops == null) return;
      
      foreach (var op in ops)
      {
        try
        {
          op.RunWorker(td);
          w.PushOutput(op);
        }
        catch (Exception e)
        {
          Debug.LogError(e);
        }
      }
    }
  }
}
