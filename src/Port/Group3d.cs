/*
 * Defines a 3D group that adds nothing beyond the Content3d transform. Group3dUpdate inherits
 * Merge, ApplyTo and JSON handling, and supplies only its matching view, a copy and an empty
 * instance.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Group3d : Content3d
  {
    private readonly Group3dUpdate _group3d;

    public Group3dUpdate group3d { get { return _group3d; } }

    internal Group3d(Group3dUpdate update) : base(update) { _group3d = update; }
    internal Group3d(Group3d that, Group3dUpdate update) : base(that, update) { _group3d = update; }

    /// <summary>
    /// The update is cloned first, so the two views do not share state.
    /// </summary>
    public override Content Clone() { return new Group3d(this, _group3d.Clone() as Group3dUpdate); }
    public override string IdType() { return "m"; }
  }

  public class Group3dUpdate : Content3dUpdate
  {
    public Group3dUpdate() : base() { }
    public Group3dUpdate(string id) : base(id) { }
    public Group3dUpdate(Group3dUpdate that) : base(that) { }

    internal override Content AsContent(Api api)
    {
      return new Group3d(this);
    }
    public override ContentUpdate Clone() { return new Group3dUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new Group3dUpdate(); }
  }
}
