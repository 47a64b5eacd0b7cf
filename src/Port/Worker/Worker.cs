/*
 * Priority contract that returns an int, plus a two-state Running result with Finished as zero.
 */
using System.Collections.Concurrent;

namespace Port.Worker
{
    public interface IPriority
    {
        int Priority();
    }

    public enum Running
    {
        Finished,
        More,
    };
}
