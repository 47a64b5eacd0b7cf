/*
 * Makes sure a path of named folders exists under a team's root, creating the missing tail on the
 * server. Run validates the input and derives the root id. It then walks the locally known content
 * tree by name to see how many leading nodes already exist. If all of them do, the callback gets
 * the result at once. Otherwise the missing nodes get new content ids, and MakePathWorker
 * continues from the last one found, looking each name up on the server and creating it when
 * absent. The worker's result or exception reaches the callback through MakePathWorkerOut.
 */
using Port.Exp;
using Port.Parse;
using Port.Rest;
using Port.Worker;
using static Port.Worker.Input;
using SimpleJSON;
using System;

namespace Port.Operations {
  static class MakePath {
    public static void Run(Api api, MakePathInput input, ContentOperations.PathMade pm) {
      if (input == null || !input.IsValid()) {
        throw new Exception("Bad request");
      }
      // The root is looked up by the team id with its type replaced by "tf"; an empty result is
      // rejected.
      var tfid = Id.ReplaceType(input.teamid, "tf");
      if (string.IsNullOrEmpty(tfid)) {
        throw new Exception("Bad request");
      }

      var output = Local(api, input, pm, tfid);

      // Local never returns more nodes than were requested, so this means the whole path was found
      // locally.
      if (output.nodes.Count >= input.nodes.Count) {
        if (pm != null) {
          pm(output, null);
        }
        return;
      }
      // Only the missing tail is rewritten; with 3 nodes requested and 1 found, nodes 1 and 2 get
      // new ids.
      for (int i = output.nodes.Count; i < input.nodes.Count; i++) {
        var contentid = api.NewContentId(input.nodes[i].contentid);
        // Each generated id must start with "pf." or "f."; any other value fails the whole request
        // before any work starts.
        if (!contentid.StartsWithFast("pf.") && !contentid.StartsWithFast("f.")) {
          throw new Exception("Bad request on input " + input.nodes[i].contentid);
        }
        // The input list is modified in place, so the caller's MakePathInput also sees the new
        // ids.
        input.nodes[i] = new PathNode { name = input.nodes[i].name, contentid = contentid };
      }
      api.RunWork(new MakePathWorker(api, null, tfid, input, output, pm));
    }

    static MakePathOutput Local(Api api, MakePathInput input, ContentOperations.PathMade pm, string tfid) {
      var output = new MakePathOutput(input.teamid);

      // Stops at the first missing name, so output holds only the matching prefix of the path, and
      // is empty when the root is not found.
      var c = FindContent.ById(api._contentLogic.roots, tfid);
      if (c == null) {
        return output;
      }
      for (int i = 0; i < input.nodes.Count; i++) {
        c = FindContent.ByName(c.children, input.nodes[i].name);
        if (c == null) {
          return output;
        }
        output.BuildNode(c.name, c.id);
      }
      return output;
    }

    internal class MakePathWorker : RequestInput {
      readonly string tfid;
      readonly MakePathInput input;
      readonly MakePathOutput output;
      readonly ContentOperations.PathMade pathMade;

      public MakePathWorker(Api api, ICancelable canceleable, string tfid, MakePathInput input, MakePathOutput output, ContentOperations.PathMade pathMade)
        : base(api, new ConstructArgs(canceleable, null), true) {
        this.tfid = tfid;
        this.input = input;
        this.output = output;
        this.pathMade = pathMade;
      }

      protected override Running RunRequest(RunArgs args, Request request) {
        // Continues from the deepest node found locally, or from the root when none was found.
        var parentId = tfid;
        if (output.nodes.Count > 0) {
          parentId = output.nodes[output.nodes.Count - 1].contentid;
        }

        for (int i = output.nodes.Count; i < input.nodes.Count; i++) {
          var cu = FindByName(parentId, input.nodes[i].name, request);
          // A folder that exists on the server but not in the local tree is reused rather than
          // created again.
          if (cu == null) {
            cu = Create(parentId, input.nodes[i].name, input.nodes[i].contentid, request);
          }
          // Each found or created node becomes the parent of the next one.
          output.nodes.Add(new PathNode { name = cu.name.value, contentid = cu.id } );
          parentId = cu.id;
        }

        args.output.PushSafe(new MakePathWorkerOut(canceleable, output, null, pathMade));
        return Running.Finished;
      }

      /// <summary>
      /// A failure delivers the partial output built so far together with the exception.
      /// </summary>
      protected override Running HandleException(Exception ex, RunArgs args) {
        args.output.PushSafe(new MakePathWorkerOut(canceleable, output, ex, pathMade));
        return Running.Finished;
      }
      /// <summary>
      /// Pages through the parent's children 50 at a time and returns the first child whose name
      /// matches exactly, or null.
      /// </summary>
      ContentUpdate FindByName(string parentid, string name, Request request) {
        var query = new Query();
        Backoff backoff = null;
        string startkey = null;

        while (true) {
          query.Clear();
          query.Add("limit", "50");
          query.Add("filter", "children");
          if (!string.IsNullOrEmpty(startkey)) {
            query.Add("startkey", startkey);
          }

          if (canceled) {
            break;
          }

          var returned = request.HttpDoAsString("content/" + request.UE(parentid) + query.Build(), Method.GET, "");
          if (!string.IsNullOrEmpty(returned)) {
            var list = ContentIo.ReadArray(SimpleJSON.JSON.Parse(returned));
            if (list != null) {
              foreach (var cu in list) {
                if (cu.name.value == name) {
                  return cu;
                }
              }
            }
          }

          // With no last key and no requery flag, every child has been seen; with the requery
          // flag, the loop waits on a backoff before fetching again.
          bool canRequery = !string.IsNullOrEmpty(request.GetResponseHeaders().Get("Ws-Can-Requery"));
          startkey = request.GetResponseHeaders().Get("Ws-Last-Key");
          bool gotAllChildren = string.IsNullOrEmpty(startkey) && !canRequery;

          if (canceled) {
            break;
          }
          if (gotAllChildren) {
            return null;
          }

          if (canRequery) {
            if (backoff == null) {
              backoff = new Backoff(60000L);
            }
            // When the backoff gives up, the loop ends and null is returned, which leads
            // RunRequest to create the node.
            if (!backoff.Wait()) {
              break;
            }
          }
        }
        return null;
      }

      ContentUpdate Create(string parentid, string name, string contentid, Request request) {
        var commandBuilder = new CommandBuilder();

        // The node is created with the id prepared in Run, and this same object is returned
        // without reading anything back from the server.
        var content = new ContentUpdate(contentid);
        content.name.Set(name);
        content.parentid.Set(parentid);
        commandBuilder.AddCreateContent(content, null);

        var processor = new CommandProcessor();
        var commands = processor.Render(null, commandBuilder);

        // Exactly one command must come out of the builder, and it is sent as a one-element JSON
        // array.
        if (commands == null || commands.Count != 1) {
          throw new Exception("Failed to create " + name);
        }

        var builder = StringBuilderCache.Acquire(256);
        builder.Append("[");
        builder.Append(commands[0]);
        builder.Append("]");

        Api.Logger.Log("CREATE " + name);
        request.HttpDoAsString("commands", Method.POST, StringBuilderCache.GetStringAndRelease(builder));
        return content;
      }
    }

    internal class MakePathWorkerOut : Output {
      readonly ICancelable canceleable;
      readonly MakePathOutput output;
      readonly System.Exception ex;
      readonly ContentOperations.PathMade pathMade;

      public MakePathWorkerOut(ICancelable canceleable, MakePathOutput output, System.Exception ex, ContentOperations.PathMade pathMade) {
        this.canceleable = canceleable;
        this.output = output;
        this.ex = ex;
        this.pathMade = pathMade;
      }

      public override void Run(Api api) {
        // When a cancelable is given and has been canceled, the callback is skipped.
        if (null != canceleable && canceleable.IsCanceled()) {
          return;
        }
        if (null != pathMade) {
          pathMade(output, ex);
        }
      }
    }
  }
}
