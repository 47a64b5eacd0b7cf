/*
 * Ids whose body is "-": the team and user forms are Id.Team and Id.User, then Separator.Type,
 * then "-", giving "t.-" and "u.-".
 */
namespace Port.Strings
{
    public static class NoLogin
    {
        public const string DeviceId = "-";    
        public const string TeamId = "t.-";
        public const string UserId = "u.-";
    }
}
