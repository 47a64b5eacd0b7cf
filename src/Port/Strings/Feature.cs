/*
 * Feature name constants; createteams is the only one defined.
 */
namespace Port.Strings
{
    public static class Feature
    {
        public const string CreateTeams = "createteams";
    }
}
