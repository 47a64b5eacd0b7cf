/*
 * Nests a Handedness enum in which Right is zero, so Right is the default value.
 */
namespace Wild
{
    public static class GeneralSettings
    {
        public enum Handedness
        {
            Right = 0,
            Left
        }
    }
}
