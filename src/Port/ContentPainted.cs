namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class ContentPainted : Content3d
  {
    private readonly ContentPaintedUpdate _painted;

    // materialId is unique in that is comes with its own Delete function
    // (to simplify from having to know how to remove 'ma' instead of just using a property 'materialId'
    public string materialId { get { return _painted.materialId; } }
    public Vec4 color { get { return _painted.color.value; } }

    public ContentPaintedUpdate painted { get { return _painted; } }

    /// <summary>
    /// The update is kept by reference, not copied, so later changes to it show through these
    /// getters.
    /// </summary>
    internal ContentPainted(ContentPaintedUpdate update) : base(update) { _painted = update; InitContentPainted(); }
    internal ContentPainted(ContentPainted that, ContentPaintedUpdate update) : base(that, update) { _painted = update; InitContentPainted(); }

    /// <summary>
    /// The update is cloned first so the copy never shares this instance's update.
    /// </summary>
    public override Content Clone() { return new ContentPainted(this, _painted.Clone() as ContentPaintedUpdate); }
    public override string IdType() { return "pa"; }

    void InitContentPainted()
    {
      // This writes into the update object passed to the constructor, so after construction that
      // update reports its color as set.
      if (!_painted.color.isSet)
        _painted.color = new Vec4(-1, -1, -1, -1);
    }
  }

  public class ContentPaintedUpdate : Content3dUpdate
  {
    public UpdateValue<Vec4> color;

    // materialId is unique in that is comes with its own Delete function
    // (to simplify from having to know how to remove 'ma' instead of just using a property 'materialId'
    public string materialId
    {
      get { return FindRefSrcid("material"); }
      set
      {
        // A null or empty id removes the material reference instead of storing an empty one.
        if (string.IsNullOrEmpty(value))
        {
          DeleteRef("material");
          return;
        }
        SetRef(new RefUpdate("material", value));
      }
    }

    public ContentPaintedUpdate() : base() { }
    public ContentPaintedUpdate(string id) : base(id) { }
    public ContentPaintedUpdate(ContentPaintedUpdate that) : base(that)
    {
      color = that.color;
    }

    public override ContentUpdate Clone() { return new ContentPaintedUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new ContentPaintedUpdate(); }

    internal override Content AsContent(Api api)
    {
      return new ContentPainted(this);
    }

    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      // For another update type, the base fields are still merged and only color is skipped.
      var dst = _dst as ContentPaintedUpdate;
      if (dst == null)
        return;

      // Merge carries every non-ignore state, while ApplyTo below copies only a set value.
      if (color.isNotIgnore)
        dst.color = color;
    }

    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as ContentPaintedUpdate;
      if (dst == null)
        return;

      if (color.isSet)
        dst.color = color.value;
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      // An unset color writes no "c" key, and reading sets color only when "c" is present, so
      // unset survives a round trip.
      if (color.isSet)
        n["c"] = color.value.SerializeToJson();
      return n;
    }

    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      if ((child = n["c"]) != null)
        color.Set(Vec4.FromJson(child));
    }
  }
}
