/*
 * Defines a link placed in 3D that carries only the Content3d transform. Link3dUpdate inherits
 * every merge and JSON step, and supplies just its view, a copy and an empty instance.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Link3d : Content3d
  {
    private readonly Link3dUpdate _link3d;

    public Link3dUpdate link3d { get { return _link3d; } }

    internal Link3d(Link3dUpdate update) : base(update) { _link3d = update; }
    internal Link3d(Link3d that, Link3dUpdate update) : base(that, update) { _link3d = update; }

    /// <summary>
    /// The update is cloned first, so the two views do not share state.
    /// </summary>
    public override Content Clone() { return new Link3d(this, _link3d.Clone() as Link3dUpdate); }
    public override string IdType() { return "l3"; }
  }

  public class Link3dUpdate : Content3dUpdate
  {
    public Link3dUpdate() : base() { }
    public Link3dUpdate(string id) : base(id) { }
    public Link3dUpdate(Link3dUpdate that) : base(that) { }

    internal override Content AsContent(Api api)
    {
      return new Link3d(this);
    }
    public override ContentUpdate Clone() { return new Link3dUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new Link3dUpdate(); }
  }
}
