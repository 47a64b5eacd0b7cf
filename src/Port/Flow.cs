/*
 * Four control outcomes numbered 0 to 3, so Continue is the default value.
 */
namespace Port
{
    public enum Flow
    {
        Continue,
        Trim,
        Stop,
        Descend
    }
}
