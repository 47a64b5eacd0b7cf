/*
 * Internal contract for storing a ConnectionState value.
 */
namespace Port.Microservices2
{
    internal interface ConnectionStateHolder
    {
        void SetState(ConnectionState state);
    }
}
