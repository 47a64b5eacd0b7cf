using System;

namespace Port.Operations
{
    /// <summary>
    /// Object that depends on async operation from a service.
    /// </summary>
    internal interface Op
    {
        bool IsRunning { get; }
        Exception Exception { get; }

        /// <summary>
        /// Takes the Api on each call; state is read via IsRunning and Exception.
        /// </summary>
        void Update(Api api);
    }
}
