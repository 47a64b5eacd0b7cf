/*
 * Lowercase API call names formed by joining a verb and a noun, such as getchildren or
 * updatespace.
 */
namespace Port.Strings
{
    public static class VrApi
    {
        public const string CreateSpace = "createspace";
        public const string GetChildren = "getchildren";
        public const string GetContent = "getcontent";
        public const string GetTeams = "getteams";
        public const string QuerySpaceDep = "queryspace";
        public const string UpdateSpace = "updatespace";
    }
}
