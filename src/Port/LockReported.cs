/*
 * Lock report states, with Unknown first so that a default value reads as unknown.
 */
namespace Port
{
    public enum LockReported
    {
        Unknown,

        LockedByMe,

        LockedByPeer
    }
}
