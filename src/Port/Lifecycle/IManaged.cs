/*
 * Internal pair of parameterless hooks for being added and being removed.
 */
namespace Port.Lifecycle
{
    internal interface IManaged
    {
        void OnAdded();
        void OnRemoved();
    }
}
