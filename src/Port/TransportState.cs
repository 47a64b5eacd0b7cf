/*
 * Internal transport states; Running is zero, so a default value reads as Running.
 */
namespace Port
{
    internal enum TransportState
    {
        Running,
        Initializing,
        Error
    }
}
