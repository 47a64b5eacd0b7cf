/*
 * Defines link content with no fields of its own. LinkUpdate leans on the ContentUpdate base for
 * merging and JSON, and LinkMaterialUpdate builds on it.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Link : Content
  {
    private readonly LinkUpdate _link;

    public LinkUpdate link { get { return _link; } }

    internal Link(LinkUpdate update) : base(update) { _link = update; }
    internal Link(Link that, LinkUpdate update) : base(that, update) { _link = update; }

    public override Content Clone() { return new Link(this, _link.Clone() as LinkUpdate); }
    public override string IdType() { return "l"; }
  }

  public class LinkUpdate : ContentUpdate
  {
    public LinkUpdate() : base() { }
    public LinkUpdate(string id) : base(id) { }
    public LinkUpdate(LinkUpdate that) : base(that) { }

    /// <summary>
    /// Each call builds a new Link over this same update, so those views share its state.
    /// </summary>
    internal override Content AsContent(Api api)
    {
      return new Link(this);
    }
    public override ContentUpdate Clone() { return new LinkUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new LinkUpdate(); }
  }
}
