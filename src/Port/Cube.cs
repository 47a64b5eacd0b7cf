/*
 * Represents a painted cube whose update adds a measuring flag and a Corners vertex set on top of
 * the painted and 3D fields. Cube reads both from its CubeUpdate. CubeUpdate chains to the painted
 * update in Merge, ApplyTo and the JSON methods, then handles its own "me" and "v" keys.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;

  public class Cube : ContentPainted
  {
    private readonly CubeUpdate _cube;

    public bool measuring { get { return _cube.measuring.value; } }
    public Corners vertices { get { return _cube.vertices.value; } }

    public CubeUpdate cube { get { return _cube; } }

    internal Cube(CubeUpdate update) : base(update) { _cube = update; }
    internal Cube(Cube that, CubeUpdate update) : base(that, update) { _cube = update; }

    public override Content Clone() { return new Cube(this, _cube.Clone() as CubeUpdate); }
    public override string IdType() { return "c"; }
  }

  public class CubeUpdate : ContentPaintedUpdate
  {
    public UpdateValue<bool> measuring;
    public UpdateValue<Corners> vertices;

    /// <summary>
    /// Fills only id, parentid and position and leaves every other field at its default action, so
    /// the update describes just a placement under a parent.
    /// </summary>
    public static CubeUpdate New(string id, string parentid, Vec3 position)
    {
      var update = new CubeUpdate { id = id };
      update.parentid.Set(parentid);
      update.position.Set(position);
      return update;
    }

    public CubeUpdate() : base() { }
    public CubeUpdate(string id) : base(id) { }
    /// <summary>
    /// The three values become the update's position, rotation and scale through assignment.
    /// </summary>
    public CubeUpdate(string id, Vec3 pos, Vec4 rot, Vec3 scl) : base(id)
    {
      position = pos;
      rotation = rot;
      scale = scl;
    }
    public CubeUpdate(CubeUpdate that) : base(that)
    {
      measuring = that.measuring;
      // A set, non-null Corners is copied so the clone owns its vertices. Otherwise the source's
      // UpdateValue is reused as it is, whatever its action.
      vertices = !that.vertices.isSet || that.vertices.value == null ? that.vertices : (UpdateValue<Corners>)new Corners(that.vertices.value);
    }

    internal override Content AsContent(Api api)
    {
      return new Cube(this);
    }

    public override ContentUpdate Clone() { return new CubeUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new CubeUpdate(); }

    /// <summary>
    /// Fields not marked Ignore, Remove included, replace the target's after the painted and 3D
    /// fields have merged.
    /// </summary>
    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      var dst = _dst as CubeUpdate;
      if (dst == null)
        return;

      if (measuring.isNotIgnore)
        dst.measuring = measuring;
      if (vertices.isNotIgnore)
        dst.vertices = vertices;

    }
    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as CubeUpdate;
      if (dst == null)
        return;

      if (measuring.isSet)
        dst.measuring = measuring.value;
      if (vertices.isSet)
        dst.vertices = vertices.value;
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      if (measuring.isSet)
        n["me"] = SetBool(measuring.value);
      // A Corners field that is set but null writes no "v" key instead of serializing through
      // null.
      if (vertices.isSet && vertices.value != null)
        n["v"] = vertices.value.SerializeToJson();
      return n;
    }

    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);

      SimpleJSON.JSONNode child;
      if ((child = n["me"]) != null)
        measuring.Set(GetBool(child));
      if ((child = n["v"]) != null)
        vertices.Set(Corners.FromJson(child));

    }
  }
}
