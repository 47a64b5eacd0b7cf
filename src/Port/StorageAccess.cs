/*
 * Storage access modes; Committed is an alias that holds the same value as Open.
 */
namespace Port
{
    public enum StorageAccess
    {
        Open,
        Create,
        Committed = Open
    }
}
