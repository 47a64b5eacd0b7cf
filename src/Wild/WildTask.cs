/*
 * Wraps a delegate that receives its own WildTask. Start runs that delegate on the calling thread.
 * The delegate reports progress through Log and SetStatus, and polls WasCancelled to see whether
 * Cancel was called. Finish accepts only Success or Error, and hands both the status change and
 * the onFinished callback to UnityThread.executeInUpdate, so listeners do not run inside Finish
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Wild
{
// Minimal wrapper for async tasks

public class WildTask
{
    public event Action<WildTask> onFinished;

    public struct LogItem
    {
        public LogLevel level { get; private set; }
        public string timestamp { get; private set; }
        public string summary { get; private set; }
        public string details { get; private set; }

        public LogItem(LogLevel level, string summary, string details)
        {
            // The timestamp is taken when the item is built, in local time, formatted as a string
            // by the current culture.
            this.timestamp = System.DateTime.Now.ToString();
            this.level = level;
            this.summary = summary;
            this.details = details;
        }
    }

    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }

    public enum Status
    {
        Idle,
        Running,
        Success,
        Error
    }

    public static readonly Status[] finishedStatuses = new Status[] { Status.Success, Status.Error };

    protected Action<WildTask> task;

    public Status status { get; protected set; }

    public string statusMessage = "";

    public object statusData;

    public string name = "unnamed";

    protected List<LogItem> log = new List<LogItem>();

    /// <summary>
    /// Volatile so a Cancel from one thread is seen by a delegate polling WasCancelled on another;
    /// setting it stops nothing by itself.
    /// </summary>
    protected volatile bool _cancelled = false;

    public WildTask(Action<WildTask> task)
    {
        if (task == null)
            throw new ArgumentNullException("task");
        this.task = task;
    }

    public WildTask(Status status, string statusMessage) {
        this.status = status;
        this.statusMessage = statusMessage;
    }

    public void Cancel()
    {
        _cancelled = true;
    }

    public bool WasCancelled() {
        return _cancelled;
    }

    protected void AddLogItem(LogItem item)
    {
        // Serialises adds to the shared list when Log is called from more than one thread.
        lock (log)
        {
            log.Add(item);
        }
    }

    public void Start()
    {
        task(this);
    }

    public void Log(LogLevel level, string summary, string details = null)
    {
        AddLogItem(new LogItem(level, summary, details));
    }

    public void SetStatus(Status status, string message = "", object data = null) {
        Log(LogLevel.Debug, "Task '" + name + "' status : " + status.ToString());
        this.status = status;
        this.statusMessage = message;
        this.statusData = data;
    }

    public void Finish(Status status, string message = "", object data = null) {
        // For example, Finish(Status.Running) throws here, before anything is queued.
        if (!finishedStatuses.Contains(status)) {
            throw new Exception("Finish should be called a status in : " + String.Join(", ", finishedStatuses.Select(s => s.ToString()).ToArray()));
        }
        // SetStatus and onFinished run together in the queued action, so listeners see the final
        // status already set.
        UnityThread.executeInUpdate(() => {
            SetStatus(status, message, data);
            if (onFinished != null) {
                onFinished(this);
            }
        });
    }
} // class WildTask
} // namespace Wild
