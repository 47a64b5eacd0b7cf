/*
 * Lock request kinds, with Unknown as the zero default ahead of Lock and Unlock.
 */
namespace Port
{
    public enum LockRequested
    {
        Unknown,

        Lock,

        Unlock
    }
}
