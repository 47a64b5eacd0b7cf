/*
 * Defines project-folder content with no fields of its own. ProjectFolder wraps a
 * ProjectFolderUpdate, exposed through a property named folder as in Folder. The update inherits
 * merging and JSON from ContentUpdate and adds a view, a copy and an empty instance.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class ProjectFolder : Content
  {
    private readonly ProjectFolderUpdate _folder;

    public ProjectFolderUpdate folder { get { return _folder; } }

    internal ProjectFolder(ProjectFolderUpdate update) : base(update) { _folder = update; }
    internal ProjectFolder(ProjectFolder that, ProjectFolderUpdate update) : base(that, update) { _folder = update; }

    /// <summary>
    /// The update is cloned first, so the views do not share state.
    /// </summary>
    public override Content Clone() { return new ProjectFolder(this, _folder.Clone() as ProjectFolderUpdate); }
    public override string IdType() { return "pf"; }
  }

  public class ProjectFolderUpdate : ContentUpdate
  {
    public ProjectFolderUpdate() : base() { }
    public ProjectFolderUpdate(string id) : base(id) { }
    public ProjectFolderUpdate(ProjectFolderUpdate that) : base(that) { }

    internal override Content AsContent(Api api)
    {
      return new ProjectFolder(this);
    }
    public override ContentUpdate Clone() { return new ProjectFolderUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new ProjectFolderUpdate(); }
  }
}
