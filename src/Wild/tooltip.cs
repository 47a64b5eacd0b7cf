/*
 * Holds tooltip text with an integer priority, plus a comparison that sorts tooltips in ascending
 * order of priority.
 */
using UnityEngine;

namespace Wild {
public class Tooltip {
  public string text { get; private set; }
  public int priority { get; private set; }

  public Tooltip(string text, int priority = 0) {
    this.text = text;
    this.priority = priority;
  }

  public static int PriorityComparison(Tooltip a, Tooltip b) {
    return a.priority - b.priority;
  }
}

}
