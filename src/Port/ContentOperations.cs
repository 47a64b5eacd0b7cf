/*
 * Builds content paths: an empty node list calls back at once with an output made from only the
 * team id and no error; otherwise MakePath.Run does the work.
 */
namespace Port {
public class ContentOperations {
    readonly Api api;

    internal ContentOperations(Api api) {
        this.api = api;
    }

    public delegate void PathMade(MakePathOutput mpo, System.Exception ex);

    public void MakePath(MakePathInput input, PathMade pm) {
        if(input.nodes.Count < 1) {
            if(pm != null) pm(new MakePathOutput(input.teamid), null);
        } else {
            Port.Operations.MakePath.Run(api, input, pm);
        }
    }
}
}
