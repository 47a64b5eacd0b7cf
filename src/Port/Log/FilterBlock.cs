/*
 * Collapses repeated noisy log lines into counts. Accept checks a line against the registered
 * predicates and, when one matches, counts that exact text instead of letting it through. Flush
 * later writes each counted text once, followed by its count, and then empties the tally.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Port.Log
{
  /// <summary>
  /// FilterBlock implements block functionality for noisy log messages.
  /// </summary>
  internal class FilterBlock
  {
    private readonly List<Func<string, bool>> patterns = new List<Func<string, bool>>();
    private readonly Dictionary<string, int> matches = new Dictionary<string, int>();

    public void AddPattern(Func<string, bool> fn)
    {
      if (fn != null)
      {
        patterns.Add(fn);
      }
    }

    /// <summary>
    /// Returns true on the first matching predicate; counting is per exact text, so lines that
    /// differ only in an id are tallied apart.
    /// </summary>
    public bool Accept(string msg)
    {
      foreach (var fn in patterns)
      {
        if (fn(msg))
        {
          int cnt;
          if (!matches.TryGetValue(msg, out cnt))
          {
            cnt = 0;
          }
          matches[msg] = cnt + 1;
          return true;
        }
      }
      return false;
    }

    public void Flush(TextWriter w)
    {
      foreach (var m in matches)
      {
        try
        {
          DateTime now = DateTime.Now;
          string nowstr = now.ToString("yyyy/MM/dd HH:mm:ss.fffffff");
          w.WriteLine(nowstr + " " + m.Key);
          // For example, three identical matching lines give the text once and then "... x 3".
          w.WriteLine(nowstr + " ... x " + m.Value.ToString());
        }
        catch (Exception) { }
      }
      // Clearing means each Flush reports only lines counted since the previous one.
      matches.Clear();
    }
  }
}
