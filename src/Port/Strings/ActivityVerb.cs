/*
 * Lowercase activity verb strings, each equal to its member name in snake case. For example,
 * SetOwner is set_owner and UserMigratedToSso is user_migrated_to_sso.
 */
namespace Port.Strings
{
    public static class ActivityVerb
	{
        public const string Created = "created";
        public const string Deleted = "deleted";
        public const string Exported = "exported";
        public const string SetOwner = "set_owner";
        public const string Shared = "shared";
        public const string TeamUpdated = "team_updated";
        public const string Updated = "updated";
        public const string UserMigratedToSso = "user_migrated_to_sso";
        public const string Visited = "visited";
	}
}
