/*
 * Public contract that exposes a parameterless Update call.
 */
namespace Port.Lifecycle
{
    public interface IUpdater
    {
        void Update();
    }
}
