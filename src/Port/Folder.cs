/*
 * Defines folder content that carries no fields of its own. Folder wraps a FolderUpdate, and
 * FolderUpdate relies on the ContentUpdate base for merging and JSON, adding only a view, a copy
 * and an empty instance.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Folder : Content
  {
    private readonly FolderUpdate _folder;

    public FolderUpdate folder { get { return _folder; } }

    internal Folder(FolderUpdate update) : base(update) { _folder = update; }
    internal Folder(Folder that, FolderUpdate update) : base(that, update) { _folder = update; }

    /// <summary>
    /// The update is cloned first, so the new Folder does not share it.
    /// </summary>
    public override Content Clone() { return new Folder(this, _folder.Clone() as FolderUpdate); }
    public override string IdType() { return "f"; }
  }

  public class FolderUpdate : ContentUpdate
  {
    public FolderUpdate() : base() { }
    public FolderUpdate(string id) : base(id) { }
    public FolderUpdate(FolderUpdate that) : base(that) { }

    internal override Content AsContent(Api api)
    {
      return new Folder(this);
    }
    public override ContentUpdate Clone() { return new FolderUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new FolderUpdate(); }
  }
}
