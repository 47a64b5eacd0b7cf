using SimpleJSON;
//using Port.Net;
using Port.Parse;

namespace Port
{
/// <summary>
/// Provides lightweight path in a hierarchy of json objects.
/// </summary>
public struct Trail
{
    public readonly string[] Path;
    /// <summary>
    /// A default Trail has a null Path and Count 0.
    /// </summary>
    public int Count { get { return Path == null ? 0 : Path.Length; } }

    // Create a new trail from this one with tail appended
    public static Trail Append(Trail trail, string tail)
    {
        if (string.IsNullOrEmpty(tail)) return trail;
        if (trail.Path == null) return new Trail(tail);
        var newPath = new string[trail.Path.Length + 1];
        for (int i = 0; i < trail.Path.Length; i++) newPath[i] = trail.Path[i];
        newPath[newPath.Length-1] = tail;
        return new Trail(newPath);
    }

    public Trail(params string[] path)
    {
        Path = path;
    }

    // Pop a tail off the trail
    public Trail Pop()
    {
        // An empty trail pops to a null Path, while popping a one-element trail gives an empty
        // array. Flatten returns null for the first and "" for the second.
        if (Path == null || Path.Length < 1) return new Trail();
        var newPath = new string[Path.Length-1];
        for (int i = 0; i < newPath.Length; i++) newPath[i] = Path[i];
        return new Trail(newPath);
    }

    // Display contents.
    public string Flatten(string sep = "/")
    {
		// A null Path gives null, not an empty string.
		if (Path == null) return null;
		var sb = StringBuilderCache.Acquire(16);
		for (int i = 0; i < Path.Length; i++) {
			if (i > 0) sb.Append(sep);
			sb.Append(Path[i]);
		}
		return StringBuilderCache.GetStringAndRelease(sb);
    }
}
}
