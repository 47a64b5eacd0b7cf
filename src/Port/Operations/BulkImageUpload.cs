/*
 * Uploads a batch of image files and starts an image import for each, with at most eight uploads
 * in flight. The constructor creates one progress segment per file. Each Update moves queued
 * records into the running list and starts an ImageUploadInput worker for each one. A worker
 * uploads the raw file, posts an import/begin request and pushes an ImageUploadOut. On the main
 * side that output records the first error and ends the segment, which frees a slot.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Port.Lifecycle;
using Port.Rest;
using Port.Worker;
using static Port.Worker.Input;
using SimpleJSON;

namespace Port.Operations {
  class BulkImageUpload : Op {
    struct Record { public string filepath; public int segmentId; }
    readonly Progress progress;
    readonly CancellationToken cancellationToken;
    readonly List<Record> runningSegments = new List<Record>();
    readonly List<Record> availableSegments = new List<Record>();
    readonly string parentid;
    readonly string[] filepaths;
    const int inFlightMax = 8;
    public bool IsRunning { get { return runningSegments.Count > 0 || availableSegments.Count > 0; } }

    public BulkImageUpload(ConstructOpParams cp, string parentid, string[] filepaths) {
      this.progress = cp.progress;
      this.cancellationToken = cp.cancellation.Token;
      this.parentid = parentid;
      this.filepaths = filepaths;
      foreach (var path in filepaths) {
        // Each file gets a progress segment of weight 1, and its id links the worker's result back
        // to this record.
        availableSegments.Add(new Record { filepath = path, segmentId = progress.AddSegment(1) });
      }
    }

    internal System.Exception exception;
    public System.Exception Exception { get { return exception; } }

    public void Update(Api api) {
      if (cancellationToken.IsCancellationRequested) {
        // On cancellation only queued files are dropped; running ones still report through
        // EndSegment, so IsRunning stays true until they do.
        availableSegments.Clear();
        return;
      }
      // For example, with 20 files the first Update starts 8, and later Updates start one more for
      // each segment that has ended.
      while (runningSegments.Count < inFlightMax) {
        if (availableSegments.Count < 1) {
          break;
        }
        var rec = availableSegments[0];
        availableSegments.RemoveAt(0);
        runningSegments.Add(rec);
        api.RunWork(new ImageUploadInput(api, null, cancellationToken, this, parentid, rec.filepath, rec.segmentId));
      }
    }

    /// <summary>
    /// Ends the progress segment, then removes the first running record with that id; an unknown id
    /// changes only the progress.
    /// </summary>
    internal void EndSegment(int segmentId) {
      progress.EndSegment(segmentId);
      for (int i = 0; i < runningSegments.Count; i++) {
        if (segmentId == runningSegments[i].segmentId) {
          runningSegments.RemoveAt(i);
          break;
        }
      }
    }
  }

  class ImageUploadInput : RequestInput {
    readonly BulkImageUpload op;
    readonly string parentid;
    readonly string filepath;
    readonly int segmentId;
    readonly CancellationToken cancellationToken;

    /// <summary>
    /// Passes a null cancelable to the base, so cancellation is checked only through the token.
    /// </summary>
    public ImageUploadInput(Api api, ICancelable canceleable, CancellationToken cancellationToken, BulkImageUpload op, string parentid, string filepath, int segmentId) : base(api, new ConstructArgs(canceleable, null), true) {
      this.op = op;
      this.parentid = parentid;
      this.filepath = filepath;
      this.segmentId = segmentId;
      this.cancellationToken = cancellationToken;
    }

    protected override Running RunRequest(RunArgs args, Request request) {
      try {
        // A canceled upload still pushes a result, with no error, so its segment is ended and its
        // slot freed.
        if (cancellationToken.IsCancellationRequested) {
          args.output.PushSafe(new ImageUploadOut(op, segmentId, null));
        } else {
          Perform(args, request);
          args.output.PushSafe(new ImageUploadOut(op, segmentId, null));
        }

      } catch (System.Exception ex) {
        // Any exception from Perform is delivered as output instead of escaping, so the segment is
        // still ended.
        args.output.PushSafe(new ImageUploadOut(op, segmentId, ex));
      }
      // Reached on both the success and failure paths, because exceptions are caught above.
      request.RemoveHeaders();
      return Running.Finished;
    }

    protected override Running HandleException(System.Exception ex, RunArgs args) {
      // This shouldn't happen because we handle all exceptions in RunRequest.
      return Running.Finished;
    }

    void Perform(RunArgs args, Request request) {
      if (string.IsNullOrEmpty(filepath)) {
        throw new System.Exception("No file supplied");
      }
      var input = new UploadRawFileIn(this, UploadRawFileInput.NewFile(filepath, null));
      var output = input.Perform(args, request);
      if (!output.error.IsOk) {
        throw new System.Exception(output.error.message);
      }
      if (string.IsNullOrEmpty(output.fileinfo.id)) {
        throw new System.Exception("Failed to upload " + filepath);
      }
      // The import payload names the uploaded asset, its content type, the target parent and the
      // file name without its extension, so "a/b.png" gives "b".
      var payload = new JSONClass();
      payload["asset_id"] = output.fileinfo.id;
      payload["content_type"] = output.fileinfo.contenttype;
      payload["parent_id"] = parentid;
      payload["name"] = Path.GetFileNameWithoutExtension(filepath);

      var importJson = new JSONClass();
      importJson["key"] = "pipeline.import.image";
      importJson["payload"] = payload;
      importJson["end"].AsBool = true;

      request.HttpDoAsString("import/begin", Method.POST, importJson.ToJSON(0));
    }
  }

  class ImageUploadOut : Output {
    readonly BulkImageUpload op;
    readonly int segmentId;
    readonly System.Exception exception;

    public ImageUploadOut(BulkImageUpload op, int segmentId, System.Exception exception) {
      this.op = op;
      this.segmentId = segmentId;
      this.exception = exception;
    }

    public override void Run(Api api) {
      // Keeps only the first error across all files; later ones are dropped.
      if (exception != null && op.exception == null) {
        op.exception = exception;
      }
      op.EndSegment(segmentId);
    }
  }
}
