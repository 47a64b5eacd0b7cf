/*
 * Maps team id to a TeamRegistry of content id to text. It has no locking of its own; RegistryLock
 * holds the shared instance.
 */
using System.Collections.Generic;

namespace Port.SearchPrivate
{
  /// <summary>
  /// Registry is protected by RegistryLock synchronization.
  /// </summary>

  internal class Registry
  {
    private Dictionary<string, TeamRegistry> teams = new Dictionary<string, TeamRegistry>();

    public TeamRegistry GetTeam(string teamid)
    {
      TeamRegistry tr;
      // An unknown team gives null.
      if (teams.TryGetValue(teamid, out tr))
      {
        return tr;
      }
      return null;
    }

    public void Add(string teamid, string contentid, string text)
    {
      // Records missing any field are ignored.
      if (string.IsNullOrEmpty(teamid) || string.IsNullOrEmpty(contentid) || string.IsNullOrEmpty(text))
      {
        return;
      }

      TeamRegistry tr;
      if (teams.TryGetValue(teamid, out tr) && tr != null)
      {
        // A known content id has its text replaced rather than duplicated.
        tr.records[contentid] = text;
        return;
      }

      tr = new TeamRegistry();
      tr.records[contentid] = text;
      teams[teamid] = tr;
    }

    public void Remove(string contentid)
    {
      if (string.IsNullOrEmpty(contentid))
      {
        return;
      }

      // With no team given, the content id is removed from every team.
      foreach (var kv in teams)
      {
        kv.Value.records.Remove(contentid);
      }
    }
  }
}
