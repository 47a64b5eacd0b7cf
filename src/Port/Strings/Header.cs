/*
 * Internal HTTP header names: three standard ones first, then custom names that all start with Ws-
 * and use hyphenated title case. HTTP compares header names case-insensitively, so casing alone
 * never distinguishes two of them.
 */
namespace Port.Strings
{
    internal static class Header
    {
        internal const string CacheControl = "Cache-Control";
        internal const string ContentEncoding = "Content-Encoding";
        internal const string ContentType = "Content-Type";
        internal const string WsAccessToken = "Ws-Access-Token";
        internal const string WsAclId = "Ws-Acl-Id";
        internal const string WsAssetId = "Ws-Asset-Id";
        internal const string WsCanRequery = "Ws-Can-Requery";
        /// <summary>
        /// Ws-Content-Length is a separate custom name, and HTTP does not treat it as the standard
        /// Content-Length header.
        /// </summary>
        internal const string WsContentLength = "Ws-Content-Length";
        internal const string WsDeviceApp = "Ws-Device-App";
        /// <summary>
        /// The Dep suffix exists only in the C# member names. For example, WsDeviceGuidDep's value
        /// is plain Ws-Device-Guid, so the value itself gives no sign of the suffix.
        /// </summary>
        internal const string WsDeviceGuidDep = "Ws-Device-Guid";
        internal const string WsDeviceIdDep = "Ws-Device-Id";
        internal const string WsDeviceTypeDep = "Ws-Device-Type";
        internal const string WsDst = "Ws-Dst";
        internal const string WsErrorMessage = "Ws-Error-Message";
        internal const string WsErrorRow = "Ws-Error-Row";
        internal const string WsExt = "Ws-Ext";
        internal const string WsFilename = "Ws-Filename";
        /// <summary>
        /// Ws-Filter is a leading part of Ws-Filter-Id and Ws-Filter-Type. Header names are matched
        /// whole, however, so these are three separate headers.
        /// </summary>
        internal const string WsFilterDep = "Ws-Filter";
        internal const string WsFilterId = "Ws-Filter-Id";
        internal const string WsFilterType = "Ws-Filter-Type";
        internal const string WsForce = "Ws-Force";
        internal const string WsFormat = "Ws-Format";
        internal const string WsGuestNameDep = "Ws-Guest-Name";
        internal const string WsGuid = "Ws-Guid";
        internal const string WsHash = "Ws-Hash";
        internal const string WsId = "Ws-Id";
        internal const string WsImageFormatDep = "Ws-Image-Format";
        internal const string WsImageHeightDep = "Ws-Image-Height";
        internal const string WsImageWidthDep = "Ws-Image-Width";
        internal const string WsIndex = "Ws-Index";
        internal const string WsJwt = "Ws-Jwt";
        internal const string WsLastKey = "Ws-Last-Key";
        internal const string WsLicense = "Ws-License";
        internal const string WsLimitDep = "Ws-Limit";
        internal const string WsLockfree = "Ws-Lockfree";
        internal const string WsMetadata = "Ws-Metadata";
        internal const string WsMode = "Ws-Mode";
        internal const string WsMultiId = "Ws-Multi-Id";
        internal const string WsNameDep = "Ws-Name";
        internal const string WsOrgIdDep = "Ws-Org-Id";
        internal const string WsPasswordDep = "Ws-Password";
        internal const string WsPath = "Ws-Path";
        internal const string WsPipelineDep = "Ws-Pipeline";
        internal const string WsQuiet = "Ws-Quiet";
        internal const string WsRestorePoint = "Ws-Restore-Point";
        /// <summary>
        /// WsRoleDep and WsRolesDep differ by a single letter, Ws-Role against Ws-Roles, and each
        /// is its own header name.
        /// </summary>
        internal const string WsRoleDep = "Ws-Role";
        internal const string WsRolesDep = "Ws-Roles";
        internal const string WsSort = "Ws-Sort";
        internal const string WsSrc = "Ws-Src";
        internal const string WsStartKeyDep = "Ws-Start-Key";
        internal const string WsSubIdDep = "Ws-Sub-Id";
        internal const string WsSyncUrl = "Ws-Sync-Url";
        internal const string WsTags = "Ws-Tags";
        internal const string WsTeamIdDep = "Ws-Team-Id";
        internal const string WsToken = "Ws-Token";
        internal const string WsUserIdDep = "Ws-User-Id";
        internal const string WsUsernameDep = "Ws-Username";
        internal const string WsValidateView = "Ws-Validate-View";
        internal const string WsVersionEquals = "Ws-Version-Equals";
        internal const string WsWrl = "Ws-Wrl";
    }
}
