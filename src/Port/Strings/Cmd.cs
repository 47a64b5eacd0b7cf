/*
 * Short command codes, followed by lowercase argument names and a ";" separator.
 */
namespace Port.Strings
{
    public static class Cmd
    {
        public const string BeginImport = "bi";
        public const string Atomic = "a";
        public const string ClearImport = "ci";
        public const string CopyContent = "cc";
        public const string DeleteContent = "dc";
        public const string DeleteRef = "dref";
        public const string EndImport = "ei";
        public const string Lock = "l";
        public const string Metadata = "md";
        public const string PostContent = "pc";
        public const string SetRef = "sref";
        /// <summary>
        /// Codes share leading letters, as uc, udc and ul do here and dc and dref do above, so only
        /// a whole-code comparison tells them apart.
        /// </summary>
        public const string UndeleteContent = "udc";
        public const string Unlock = "ul";
        public const string UpdateContent = "uc";

        //args
        public const string clean = "clean";
        public const string content = "content";
        public const string dst = "dst";
        public const string force = "force";
        public const string guid = "guid";
        public const string locked = "locked";
        public const string quiet = "quiet";
        /// <summary>
        /// sep is the only punctuation value among the arguments: a semicolon rather than a name.
        /// </summary>
        public const string sep = ";";
        public const string src = "src";
    }
}
