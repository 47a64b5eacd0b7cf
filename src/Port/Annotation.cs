/*
 * Pairs a read-only Annotation view with the AnnotationUpdate that holds its data. The view's
 * text, userId and deviceId getters read straight from that update, so later changes to the update
 * show through the view. AnnotationUpdate adds three string fields to the painted update. Merge
 * folds one update into another, ApplyTo copies set values onto a target, and the JSON methods
 * handle the "text", "userid" and "deviceid" keys after the base class has handled its own.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Annotation : ContentPainted
  {
    private readonly AnnotationUpdate _annotation;

    public string text { get { return _annotation.text.value; } }
    public string userId { get { return _annotation.userId.value; } }
    public string deviceId { get { return _annotation.deviceId.value; } }

    public AnnotationUpdate annotation { get { return _annotation; } }

    internal Annotation(AnnotationUpdate update) : base(update) { _annotation = update; }
    internal Annotation(Annotation that, AnnotationUpdate update) : base(that, update) { _annotation = update; }

    /// <summary>
    /// The update is cloned first, so the new view and this one do not share state.
    /// </summary>
    public override Content Clone() { return new Annotation(this, _annotation.Clone() as AnnotationUpdate); }
    public override string IdType() { return "b"; }
  }

  public class AnnotationUpdate : ContentPaintedUpdate
  {
    public UpdateValue<string> text;
    public UpdateValue<string> userId;
    public UpdateValue<string> deviceId;

    public AnnotationUpdate() : base() { }
    public AnnotationUpdate(string id) : base(id) { }
    /// <summary>
    /// The fields are copied one by one; the string values need no deeper copy.
    /// </summary>
    public AnnotationUpdate(AnnotationUpdate that) : base(that)
    {
      text = that.text;
      userId = that.userId;
      deviceId = that.deviceId;
    }

    internal override Content AsContent(Api api)
    {
      return new Annotation(this);
    }

    public override ContentUpdate Clone() { return new AnnotationUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new AnnotationUpdate(); }

    /// <summary>
    /// Every field not marked Ignore is passed along, so a Remove action here also replaces the
    /// target's field. A target of another type gets only the base fields.
    /// </summary>
    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      var dst = _dst as AnnotationUpdate;
      if (dst == null)
        return;

      if (text.isNotIgnore)
        dst.text = text;
      if (userId.isNotIgnore)
        dst.userId = userId;
      if (deviceId.isNotIgnore)
        dst.deviceId = deviceId;
    }
    /// <summary>
    /// Unlike Merge, only fields with a Set action are copied, and they are copied as plain values,
    /// so removals here do not reach the target.
    /// </summary>
    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as AnnotationUpdate;
      if (dst == null)
        return;

      if (text.isSet)
        dst.text = text.value;
      if (userId.isSet)
        dst.userId = userId.value;
      if (deviceId.isSet)
        dst.deviceId = deviceId.value;
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      if (text.isSet)
        n["text"] = text.value;
      if (userId.isSet)
        n["userid"] = userId.value;
      if (deviceId.isSet)
        n["deviceid"] = deviceId.value;
      return n;
    }

    /// <summary>
    /// A key missing from the node leaves its field as it was, so partial JSON touches only the
    /// fields it names.
    /// </summary>
    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      if ((child = n["text"]) != null)
        text.Set(child);
      if ((child = n["userid"]) != null)
        userId.Set(child);
      if ((child = n["deviceid"]) != null)
        deviceId.Set(child);
    }
  }
}
