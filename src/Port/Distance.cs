/*
 * Distance content ("dm"): a measured length with a display scale and unit between two reference
 * points. Distance reads these through the DistanceUpdate it wraps. The update's Merge copies
 * non-ignored UpdateValues and ApplyTo copies set values into an update of the same type, each
 * after the base class. Its JSON uses hyphenated keys ("display-scale", "display-unit",
 * "start-ref", "end-ref") next to "length", and the two points are stored as nested Vec3 JSON.
 */
namespace Port
{
  public class Distance : ContentPainted
  {
    private readonly DistanceUpdate _distance;

    /// <summary>
    /// Each property reads the current value from the shared update, so it reflects later changes
    /// to that update.
    /// </summary>
    public float length { get { return _distance.length.value; } }
    public float displayScale { get { return _distance.displayScale.value; } }
    public string displayUnit { get { return _distance.displayUnit.value; } }
    public Vec3 startRef { get { return _distance.startRef.value; } }
    public Vec3 endRef { get { return _distance.endRef.value; } }

    public DistanceUpdate distance { get { return _distance; } }

    internal Distance(DistanceUpdate update) : base(update) { _distance = update; }
    /// <summary>
    /// The copy shares the update passed in; Clone passes it a cloned update.
    /// </summary>
    internal Distance(Distance that, DistanceUpdate update) : base(that, update) { _distance = update; }

    public override Content Clone() { return new Distance(this, _distance.Clone() as DistanceUpdate); }
    public override string IdType() { return "dm"; }
  }

  public class DistanceUpdate : ContentPaintedUpdate
  {
    public UpdateValue<float> length;
    public UpdateValue<float> displayScale;
    public UpdateValue<string> displayUnit;
    public UpdateValue<Vec3> startRef;
    public UpdateValue<Vec3> endRef;

    public DistanceUpdate() : base() { }
    public DistanceUpdate(string id) : base(id) { }
    public DistanceUpdate(DistanceUpdate that) : base(that)
    {
      // All five fields are carried over whole, state included.
      length = that.length;
      displayScale = that.displayScale;
      displayUnit = that.displayUnit;
      startRef = that.startRef;
      endRef = that.endRef;
    }

    internal override Content AsContent(Api api)
    {
      return new Distance(this);
    }

    public override ContentUpdate Clone() { return new DistanceUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new DistanceUpdate(); }

    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      // When dst is not a DistanceUpdate, only the base merge takes place.
      var dst = _dst as DistanceUpdate;
      if (dst == null)
        return;

      // A field flagged ignore leaves dst's field untouched; any other state, set or not, replaces
      // it.
      if (length.isNotIgnore)
        dst.length = length;
      if (displayScale.isNotIgnore)
        dst.displayScale = displayScale;
      if (displayUnit.isNotIgnore)
        dst.displayUnit = displayUnit;
      if (startRef.isNotIgnore)
        dst.startRef = startRef;
      if (endRef.isNotIgnore)
        dst.endRef = endRef;
    }

    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as DistanceUpdate;
      if (dst == null)
        return;

      // Only set values are written into dst; unset fields in this update never clear dst.
      if (length.isSet)
        dst.length = length.value;
      if (displayScale.isSet)
        dst.displayScale = displayScale.value;
      if (displayUnit.isSet)
        dst.displayUnit = displayUnit.value;
      if (startRef.isSet)
        dst.startRef = startRef.value;
      if (endRef.isSet)
        dst.endRef = endRef.value;
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      if (length.isSet)
        n["length"].AsFloat = length.value;
      if (displayScale.isSet)
        n["display-scale"].AsFloat = displayScale.value;
      if (displayUnit.isSet)
        n["display-unit"] = displayUnit.value;
      // Each point is written through Vec3.SerializeToJson as a nested node.
      if (startRef.isSet)
        n["start-ref"] = startRef.value.SerializeToJson();
      if (endRef.isSet)
        n["end-ref"] = endRef.value.SerializeToJson();
      return n;
    }

    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      // Missing keys are skipped, so a partial JSON updates only the fields it names.
      if ((child = n["length"]) != null)
        length.Set(child.AsFloat);
      if ((child = n["display-scale"]) != null)
        displayScale.Set(child.AsFloat);
      if ((child = n["display-unit"]) != null)
        displayUnit.Set(child);
      // Vec3.FromJson rebuilds each point from its nested node.
      if ((child = n["start-ref"]) != null)
        startRef.Set(Vec3.FromJson(child));
      if ((child = n["end-ref"]) != null)
        endRef.Set(Vec3.FromJson(child));
    }
  }
}
