/*
 * Narrows Link to a material link without adding fields. LinkMaterial derives from Link, so it
 * also exposes the link property. LinkMaterialUpdate derives from LinkUpdate and overrides
 * AsContent, so the update yields a LinkMaterial view rather than a plain Link.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class LinkMaterial : Link
  {
    private readonly LinkMaterialUpdate _linkMaterial;

    public LinkMaterialUpdate linkMaterial { get { return _linkMaterial; } }

    internal LinkMaterial(LinkMaterialUpdate update) : base(update) { _linkMaterial = update; }
    internal LinkMaterial(LinkMaterial that, LinkMaterialUpdate update) : base(that, update) { _linkMaterial = update; }

    public override Content Clone() { return new LinkMaterial(this, _linkMaterial.Clone() as LinkMaterialUpdate); }
    public override string IdType() { return "lm"; }
  }

  public class LinkMaterialUpdate : LinkUpdate
  {
    public LinkMaterialUpdate() : base() { }
    public LinkMaterialUpdate(string id) : base(id) { }
    public LinkMaterialUpdate(LinkMaterialUpdate that) : base(that) { }

    internal override Content AsContent(Api api)
    {
      return new LinkMaterial(this);
    }
    public override ContentUpdate Clone() { return new LinkMaterialUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new LinkMaterialUpdate(); }
  }
}
