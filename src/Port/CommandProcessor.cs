/*
 * Runs or renders a CommandBuilder's records in queue order, passing one shared Processing object
 * to every Process call. Processing keeps a dirty flag and a dictionary of per-topic metric
 * counts, which Clear resets.
 */
namespace Port {
internal class CommandProcessor {
    readonly System.Text.StringBuilder _builder = new System.Text.StringBuilder();
    readonly Processing _processing = new Processing();

    public void Process(Api api, CommandBuilder cb) {
        foreach(CommandBuilder.Record r in cb._records) r.Process(api, _processing);
    }

    /// <summary>
    /// Returns a fresh list; records that render nothing add no lines.
    /// </summary>
    public System.Collections.Generic.List<string> Render(Api api, CommandBuilder cb) {
        System.Collections.Generic.List<string> lines = new System.Collections.Generic.List<string>();
        foreach(CommandBuilder.Record r in cb._records) r.Render(api, lines);
        return lines;
    }
}

public class Processing {
    internal bool dirty = false;

    readonly System.Collections.Generic.Dictionary<string, long> metrics = new System.Collections.Generic.Dictionary<string, long>();

    public void Clear() {
        dirty = false;
        foreach(System.Collections.Generic.KeyValuePair<string, long> kv in metrics) {
            metrics[kv.Key] = 0;
        }
    }
    public void Metric(string topic, string id) {
    }
    public void Metrics(Api api) {}
}
}
