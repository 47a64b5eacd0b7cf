/*
 * Static switches for experimental behaviour. Initialize sets IncrementalEdits from its argument,
 * and the other switches keep their declared values unless changed directly.
 */
namespace Port
{
#pragma warning disable 0414 // we know these aren't used, but we want easy access to flip them
    internal static class Experimental
    {
        internal static bool RangedAssets = false;
        internal static bool IncrementalEdits = false;
        internal const bool RequireFriends = false;
        internal const bool HidePhotoItems = true;
        internal static bool DeepLogging = false;
        internal static string Logid;

        internal static void Initialize(string server, bool incEdits)
        {
            IncrementalEdits = incEdits;
        }
    }
#pragma warning restore 0414
}
