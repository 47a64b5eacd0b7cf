/*
 * Provides the shared base for placed 3D content: a position, a scale, a rotation held as a
 * four-component vector, and a transform lock flag. Content3d exposes these from its
 * Content3dUpdate. The update types in these files that carry a transform derive from
 * Content3dUpdate and call its Merge, ApplyTo and JSON methods before handling their own fields.
 * The key constants fix the JSON names used for the transform.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public abstract class Content3d : Content
  {
    private readonly Content3dUpdate _content3d;

    public Vec3 position { get { return _content3d.position.value; } }
    public Vec3 scale { get { return _content3d.scale.value; } }
    public Vec4 rotation { get { return _content3d.rotation.value; } }
    public bool transformLocked { get { return _content3d.transformLocked.value; } }

    public Content3dUpdate content3d { get { return _content3d; } }

    /// <summary>
    /// These constructors are public, unlike the internal ones of the concrete views. Because the
    /// class is abstract, they run only from subclasses.
    /// </summary>
    public Content3d(Content3dUpdate update) : base(update) { _content3d = update; }
    public Content3d(Content3d that, Content3dUpdate update) : base(that, update) { _content3d = update; }
  }

  public class Content3dUpdate : ContentUpdate
  {
    public const string PositionKey = "p";
    public const string ScaleKey = "s";
    public const string RotationKey = "r";
    public const string TransformLockedKey = "wtxl";

    public UpdateValue<Vec3> position;
    public UpdateValue<Vec3> scale;
    public UpdateValue<Vec4> rotation;
    public UpdateValue<bool> transformLocked;

    public Content3dUpdate() : base() { }
    public Content3dUpdate(string id) : base(id) { }
    public Content3dUpdate(Content3dUpdate that) : base(that)
    {
      position = that.position;
      scale = that.scale;
      rotation = that.rotation;
      transformLocked = that.transformLocked;
    }

    public override ContentUpdate Clone() { return new Content3dUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new Content3dUpdate(); }

    /// <summary>
    /// Fields that are not Ignore overwrite the target's, including Remove actions. A target that
    /// is not a Content3dUpdate receives only the base fields.
    /// </summary>
    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      var dst = _dst as Content3dUpdate;
      if (dst == null)
        return;
      if (transformLocked.isNotIgnore)
        dst.transformLocked = transformLocked;
      if (position.isNotIgnore)
        dst.position = position;
      if (scale.isNotIgnore)
        dst.scale = scale;
      if (rotation.isNotIgnore)
        dst.rotation = rotation;
    }

    /// <summary>
    /// Only Set fields are copied, and they arrive as plain values, so a Remove here leaves the
    /// target's transform as it was.
    /// </summary>
    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as Content3dUpdate;
      if (dst == null)
        return;

      if (transformLocked.isSet)
        dst.transformLocked = transformLocked.value;
      if (position.isSet)
        dst.position = position.value;
      if (scale.isSet)
        dst.scale = scale.value;
      if (rotation.isSet)
        dst.rotation = rotation.value;
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      // Only fields whose action is Set are written; fields at Ignore or Remove produce no key.
      if (position.action == UpdateAction.Set)
        n[PositionKey] = position.value.SerializeToJson();
      if (scale.action == UpdateAction.Set)
        n[ScaleKey] = scale.value.SerializeToJson();
      if (rotation.action == UpdateAction.Set)
        n[RotationKey] = rotation.value.SerializeToJson();
      if (transformLocked.action == UpdateAction.Set)
        n[TransformLockedKey] = SetBool(transformLocked.value);
      return n;
    }

    /// <summary>
    /// A key absent from the node leaves its field untouched, and each key present becomes a Set
    /// action with a freshly built vector or bool.
    /// </summary>
    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      if ((child = n[PositionKey]) != null)
        position.Set(new Vec3(child));
      if ((child = n[ScaleKey]) != null)
        scale.Set(new Vec3(child));
      if ((child = n[RotationKey]) != null)
        rotation.Set(new Vec4(child));
      if ((child = n[TransformLockedKey]) != null)
        transformLocked.Set(GetBool(child));
    }
  }


}
