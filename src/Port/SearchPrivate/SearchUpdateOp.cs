/*
 * Batches registry changes as Add and Remove records and applies them all in one write-locked pass
 * when run on a worker. Records are applied in the order they were added, so an Add followed by a
 * Remove of the same id leaves it removed.
 */
using System.Collections.Generic;
using System.Threading;
using Port.Worker;

namespace Port.SearchPrivate
{
  /// <summary>
  /// SearchUpdateOp is a Worker Input class that updates the global RegistryLock
  /// then tells each instance of LocalSearchOp that it has new data.
  /// </summary>

  internal class SearchUpdateOp : Worker.Input
  {
    public struct Record
    {
      public enum Whats { Add, Remove }
      public Whats what;
      public string teamid;
      public string contentid;
      public string text;
    }

    /// <summary>
    /// isReady reports a full batch of 20 records, and the list is pre-sized to match.
    /// </summary>
    private const int Capacity = 20;
    private readonly CancellationToken cancelToken;
    private readonly RegistryLock registry;
    public readonly List<Record> records = new List<Record>(Capacity);

    public bool isReady => records.Count >= Capacity;

    public SearchUpdateOp(
      CancellationToken cancelToken,
      RegistryLock registry
    ) : base(default(ConstructArgs))
    {
      channels = Work.Thread.Edit;
      this.cancelToken = cancelToken;
      this.registry = registry;
    }

    public void Add(string teamid, Content c)
    {
      // The content's name is the searchable text; Registry.Add ignores the record if the name is
      // empty.
      records.Add(new Record() { what = Record.Whats.Add, teamid = teamid, contentid = c.id, text = c.name });
    }

    public void Remove(string contentid)
    {
      records.Add(new Record() { what = Record.Whats.Remove, contentid = contentid });
    }

    public override Running Run(Worker.Input.RunArgs args)
    {
      while(!cancelToken.IsCancellationRequested)
      {
        // Write returns false on lock timeout or failure, so the whole batch is retried until it
        // goes through or the token is cancelled.
        if (registry.Write(DoUpdate))
        {
          break;
        }
      }
      return Running.Finished;
    }

    private void DoUpdate(Registry r)
    {
      foreach (var record in records)
      {
        switch (record.what)
        {
          case Record.Whats.Add:
            r.Add(record.teamid, record.contentid, record.text);
            break;
          case Record.Whats.Remove:
            // Removal needs no team; the id is dropped from every team.
            r.Remove(record.contentid);
            break;
        }
      }
    }
  }

}
