/*
 * Four progress states, with Pending as the zero default.
 */
namespace Port
{
    public enum Status
    {
        Pending,
        Busy,
        Ok,
        Failed
    }
}
