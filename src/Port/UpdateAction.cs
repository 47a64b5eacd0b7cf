/*
 * Three update actions, with Ignore as the zero default.
 */
namespace Port
{
    public enum UpdateAction
    {
        Ignore, Set, Remove
    }
}
