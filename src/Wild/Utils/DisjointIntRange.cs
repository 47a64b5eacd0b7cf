/*
 * A half-open integer range [start, end) whose ordering treats overlapping ranges as equal.
 */
namespace Wild.Utils {

  public struct DisjointIntRange : System.IComparable<DisjointIntRange> {
    public readonly int start;
    public readonly int end;

    public DisjointIntRange(int start, int end) {
      this.start = start;
      this.end = end;
    }

    public DisjointIntRange(int v) {
      this.start = v;
      this.end = v + 1;
    }

    /// <summary>
    /// [2,5) against [5,7) gives -1 because they only touch, while [2,5) against [4,6) overlaps and
    /// gives 0.
    /// </summary>
    public int CompareTo(DisjointIntRange other) {
      if (end <= other.start) {
        return -1;
      }

      if (start >= other.end) {
        return 1;
      }

      return 0; // overlap
    }

    public int delta { get { return end - start; } }

    /// <summary>
    /// For example, [2,5) to [8,9) gives 3, and an overlap gives a negative result.
    /// </summary>
    public int Gap(DisjointIntRange other) {
      return other.start - end;
    }
  }
}
