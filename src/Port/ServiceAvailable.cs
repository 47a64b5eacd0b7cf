/*
 * Internal availability states; Waiting comes first, so it is the zero default.
 */
namespace Port
{
    internal enum ServiceAvailable
    {
        Waiting,
        Ready,
        Failed
    }
}
