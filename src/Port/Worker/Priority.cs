namespace Port.Worker
{
    public interface IPriority
    {
        /// \brief Returns task's priority. -1 is max priority.
        int Priority();
    }

    /// <summary>
    /// More keeps an input in its thread's active list so it runs again; Finished drops it.
    /// </summary>
    public enum Running
    {
        Finished,
        More,
        /// <summary>
        /// An alias with the same value as Finished.
        /// </summary>
        no = Finished,
    };

    public class ConstantPriority : IPriority
    {
        readonly int priority;

        /// <summary>
        /// Priority, larger is more important.
        /// -1 has maximum priority and is handled
        ///  before any other queued work.
        /// </summary>
        public ConstantPriority(int priority)
        {
            this.priority = priority;
        }

        public int Priority()
        {
            return priority;
        }
    }
}
