using System.Collections.Generic;
using System.Linq;

namespace Wild.Utils {

  // Wraps a read-only list of one type as a read-only list of another, computing the mapped values on the fly.
  public class ReadOnlyListFunctor<A,B> : IReadOnlyList<B> {
    /// <summary>
    /// Nothing is cached: map runs on every index access and every enumeration, and changes to the
    /// list show through.
    /// </summary>
    IReadOnlyList<A> list;
    System.Func<A, B> map;

    public B this[int index] {
      get {
        return map(list[index]);
      }
    }

    public int Count => list.Count;

    public IEnumerator<B> GetEnumerator() {
      return list.Select(map).GetEnumerator();
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
      return list.Select(map).GetEnumerator();
    }

    public ReadOnlyListFunctor(IReadOnlyList<A> list, System.Func<A, B> map) {
      this.list = list;
      this.map = map;
    }
  }
}
