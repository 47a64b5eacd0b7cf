/*
 * UserFolder exposes a user's first name, last name and colours from a UserFolderUpdate. The
 * update reads these from JSON, but SerializeToJson writes only the base fields, so names and
 * colours do not appear in its output.
 */
using SimpleJSON;

namespace Port {
    public class UserFolder : Content {
        /// <summary>
        /// The setter is private, and the constructors assign the update they receive.
        /// </summary>
        public UserFolderUpdate folder { get; private set; }

        public string firstName { get { return folder.firstName.value; } }
        public string lastName { get { return folder.lastName.value; } }
        public Vec4[] colors { get { return folder.colors.value; } }

        internal UserFolder(UserFolderUpdate update) : base(update) { this.folder = update; }
        internal UserFolder(UserFolder that, UserFolderUpdate update) : base(that, update) { this.folder = update; }

        public override Content Clone() { return new UserFolder(this, this.folder.Clone() as UserFolderUpdate); }

        public override string IdType() { return "uf"; }
    }

    /// <summary>
    /// Overrides neither Merge nor ApplyTo.
    /// </summary>
    public class UserFolderUpdate : ContentUpdate {
        public UpdateValue<string> firstName;
        public UpdateValue<string> lastName;
        public UpdateValue<Vec4[]> colors;

        public UserFolderUpdate() { }
        public UserFolderUpdate(string id) : base(id) { }
        public UserFolderUpdate(UserFolderUpdate that) : base(that) {
            this.firstName = that.firstName;
            this.lastName = that.lastName;
            this.colors = that.colors;
        }

        internal override Content AsContent(Api api) { return new UserFolder(this); }

        public override ContentUpdate Clone() { return new UserFolderUpdate(this); }
        public override ContentUpdate CloneEmpty() { return new UserFolderUpdate(); }

        public override JSONNode SerializeToJson() {
            var n = base.SerializeToJson();

            return n;
        }

        public override void DeserializeFromJson(JSONNode n) {
            base.DeserializeFromJson(n);

            JSONNode s;

            // Names sit in a nested "wfullname" object under "wf" and "wl". Either may be missing,
            // in which case its field is left unchanged.
            if ((s = n["wfullname"]) != null) {
                JSONNode sp;

                if ((sp = s["wf"]) != null) this.firstName.Set(sp);
                if ((sp = s["wl"]) != null) this.lastName.Set(sp);
            }

            // Colours are converted from the "wcolors" node by Color.ColorsFromDbJson.
            if ((s = n["wcolors"]) != null)
                this.colors.Set(Color.ColorsFromDbJson(s));
        }
    }
}
