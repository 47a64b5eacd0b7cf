/*
 * Internal lowercase parameter names with no word separators, as in contentid or startkey; values
 * must be matched exactly as written.
 */
namespace Port.Strings
{
    internal static class Rest
    {
        internal const string ContentId = "contentid";
        /// <summary>
        /// Several names here have a Dep header counterpart in Header built from the same words,
        /// such as deviceid beside Ws-Device-Id and startkey beside Ws-Start-Key.
        /// </summary>
        internal const string DeviceId = "deviceid";
        internal const string DeviceType = "devicetype";
        internal const string Filter = "filter";
        internal const string Format = "format";
        internal const string GuestName = "guestname";
        internal const string Height = "height";
        internal const string Jwt = "jwt";
        internal const string Licenseid = "licenseid";
        internal const string Limit = "limit";
        internal const string Noun = "noun";
        internal const string Password = "password";
        internal const string Pipeline = "pipeline";
        internal const string Roles = "roles";
        internal const string StartKey = "startkey";
        /// <summary>
        /// Team and Teamid hold different values, team and teamid, as user and UserId do further
        /// down, so they are not interchangeable.
        /// </summary>
        internal const string Team = "team";
        internal const string Teamid = "teamid";
        internal const string Type = "type";
        internal const string UserId = "userid";
        internal const string UserName = "username";
        internal const string Verb = "verb";
        internal const string Want = "want";
        internal const string Width = "width";
        /// <summary>
        /// These three member names are lowercase, unlike the rest, though their values follow the
        /// same style.
        /// </summary>
        internal const string children = "children";
        internal const string consistent = "consistent";
        internal const string user = "user";
    }
}
