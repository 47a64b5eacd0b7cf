/*
 * TeamFolder is a content type with no fields of its own: it wraps a TeamFolderUpdate and
 * identifies itself with "tf". Its update only supplies cloning and conversion to content, so
 * merging, applying and JSON are left to ContentUpdate.
 */
using SimpleJSON;

namespace Port
{
    public class TeamFolder : Content
    {
        private readonly TeamFolderUpdate _folder;

        public TeamFolderUpdate folder { get { return _folder; } }

        internal TeamFolder(TeamFolderUpdate update) : base(update)
        {
            _folder = update;
        }

        internal TeamFolder(TeamFolder that, TeamFolderUpdate update) : base(that, update)
        {
            _folder = update;
        }

        public override Content Clone()
        {
            // Clone pairs the copy with a new update built from this one's.
            return new TeamFolder(this, _folder.Clone() as TeamFolderUpdate);
        }

        public override string IdType()
        {
            return "tf";
        }
    }

    public class TeamFolderUpdate : ContentUpdate
    {
        public TeamFolderUpdate()
        {
        }

        public TeamFolderUpdate(string id) : base(id)
        {
        }

        public TeamFolderUpdate(TeamFolderUpdate that) : base(that)
        {
        }

        internal override Content AsContent(Api api)
        {
            return new TeamFolder(this);
        }

        public override ContentUpdate Clone()
        {
            return new TeamFolderUpdate(this);
        }

        public override ContentUpdate CloneEmpty()
        {
            return new TeamFolderUpdate();
        }
    }
}
