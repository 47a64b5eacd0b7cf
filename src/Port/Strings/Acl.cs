/*
 * Single-letter role and right codes, plus one string per role that lists its rights letter by
 * letter. For example, "cnrwa" spells Children, Name, Read, Write and Annotate.
 */
namespace Port.Strings
{
    public static class Acl
    {
        public const string MemberRole = "m";
        public const string LicenseRole = "l";
        public const string OwnerRole = "o";
        public const string AdminRole = "a";
        public const string EditorRole = "e";
        public const string ViewerRole = "v";
        public const string GuestRole = "g";
        public const string BlockRole = "-";

        /// <summary>
        /// Admin and owner grant the same cnrwma. Viewer drops Write and Manage from it, and guest
        /// also drops Read.
        /// </summary>
        public const string AdminRoleToRights = "cnrwma";
        public const string EditorRoleToRights = "cnrwa";
        public const string GuestRoleToRights = "cna";
        public const string OwnerRoleToRights = "cnrwma";
        public const string ViewerRoleToRights = "cnra";
        
        //rights
        public const string Children = "c";
        public const string Name = "n";
        public const string Read = "r";
        public const string Write = "w";
        /// <summary>
        /// Manage shares "m" with MemberRole, Annotate shares "a" with AdminRole, and Owner shares
        /// "o" with OwnerRole, so a letter's meaning depends on whether it is read as a role or as
        /// a right.
        /// </summary>
        public const string Manage = "m";
        public const string Annotate = "a";
        public const string Owner = "o";
        public const string OwnerEntity = "{o}";

        public const string Separator = ",";
    }
}
