/*
 * Represents material content whose only own field is a materialId string, saved under the "ma"
 * JSON key after the Content3d fields. Material reads that string from its MaterialUpdate. The
 * update chains to the 3D base in Merge, ApplyTo and JSON, then handles materialId.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Material : Content3d
  {
    private readonly MaterialUpdate _material;

    public string materialId { get { return _material.materialId.value; } }

    public MaterialUpdate material { get { return _material; } }

    internal Material(MaterialUpdate update) : base(update) { _material = update; }
    internal Material(Material that, MaterialUpdate update) : base(that, update) { _material = update; }

    public override Content Clone() { return new Material(this, _material.Clone() as MaterialUpdate); }
    public override string IdType() { return "d"; }
  }

  public class MaterialUpdate : Content3dUpdate
  {
    public UpdateValue<string> materialId;

    public MaterialUpdate() : base() { }
    public MaterialUpdate(string id) : base(id) { }
    public MaterialUpdate(MaterialUpdate that) : base(that)
    {
      materialId = that.materialId;
    }
    /// <summary>
    /// The plain string is assigned directly to the UpdateValue field, and the transform fields are
    /// left at their defaults.
    /// </summary>
    public MaterialUpdate(string id, string materialId) : base(id)
    {
      this.materialId = materialId;
    }

    public override ContentUpdate Clone() { return new MaterialUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new MaterialUpdate(); }
    internal override Content AsContent(Api api) { return new Material(this); }

    /// <summary>
    /// A Remove on materialId passes through Merge but not through ApplyTo, which copies only Set
    /// values.
    /// </summary>
    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      var dst = _dst as MaterialUpdate;
      if (dst == null)
        return;

      if (materialId.isNotIgnore)
        dst.materialId = materialId;
    }

    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as MaterialUpdate;
      if (dst == null)
        return;

      if (materialId.isSet)
        dst.materialId = materialId.value;
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      if (materialId.isSet)
        n["ma"] = materialId.value;
      return n;
    }

    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      // The node's Value is read as a string; when the key is absent, materialId stays unchanged.
      if ((child = n["ma"]) != null)
        materialId.Set(child.Value);
    }
  }
}
