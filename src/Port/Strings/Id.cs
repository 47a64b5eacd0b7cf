/*
 * Short code strings, mostly one to three characters, plus a separator, a decorator and one
 * compound list. Several members share a value, so a code cannot always be mapped back to a single
 * name.
 */
namespace Port.Strings
{
    public static class Id
    {
        public const string Acl = "ac";
        public const string Annotation = "b";
        public const string Asset = "a";
        public const string Browser = "wb";
        public const string ChargebeeLicense = "cbl";
        public const string ChildDecorator = "{";
        public const string Collection = "f";
        /// <summary>
        /// Comment repeats Annotation's "b", just as Folder repeats Collection's "f" and Mass
        /// repeats Cube's "c". A switch cannot use two such members as separate case labels,
        /// because duplicate constant labels do not compile.
        /// </summary>
        public const string Comment = "b";
        /// <summary>
        /// Containers is a comma-joined list of f., pf. and tf.: the codes f, pf and tf, each
        /// followed by the "." that Separator.Type holds.
        /// </summary>
        public const string Containers = "f.,pf.,tf.";
        public const string Cube = "c";
        public const string Distance = "dm";
        public const string Folder = "f";
        public const string Frame = "z";
        public const string Group = "m";
        public const string Issue = "i";
        public const string Layers = "layers";
        public const string Link = "l";
        public const string Link3d = "l3";
        public const string LinkMaterial = "lm";
        public const string Mass = "c";
        public const string Notify = "n";
        public const string Painted = "pa";
        public const string Project = "pf";
        /// <summary>
        /// ProjectFolder aliases Project, and SketchMesh below aliases Sketch, so each pair always
        /// holds a single value.
        /// </summary>
        public const string ProjectFolder = Project;
        public const string Prop = "p";
        /// <summary>
        /// This Separator is "_", equal to Separator.Path, not the "." found inside Containers.
        /// </summary>
        public const string Separator = "_";
        public const string SerCorners = "cr";
        public const string SerPerson = "pr";
        public const string SerVec3 = "v3";
        public const string SerVec4 = "v4";
        public const string Sketch = "sm";
        public const string SketchMesh = Sketch;
        public const string Space = "s";
        public const string StripeLicense = "stp";
        public const string Team = "t";
        public const string TeamFolder = "tf";
        public const string User = "u";
        public const string UserFolder = "uf";
        public const string Value = "val";
        public const string Viewpoint = "vp";
        public const string ViewpointGroup = "vpg";
        public const string WildLicense = "wsl";
    }
}
