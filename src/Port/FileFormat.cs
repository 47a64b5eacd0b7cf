/*
 * File kinds, with Unknown pinned to zero so that a default value reads as unknown.
 */
namespace Port
{
    public enum FileFormat
    {
        Unknown = 0,
        Jpg,
        Png,
        UnityScene
    }
}
