/*
 * Internal contract for objects that are opened with an Api instance.
 */
namespace Port.Lifecycle
{
    internal interface IOpener
    {
        void Open(Api api);
    }
}
