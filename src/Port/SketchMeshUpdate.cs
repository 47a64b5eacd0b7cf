/*
 * Carries a sketched mesh as a list of 3D points plus a drawing state, a center and extents.
 * Vertices travel either whole or as a tail. When the Experimental.IncrementalEdits switch and the
 * per-update flag are both on, SerializeToJson writes only the last three points with their start
 * index, and DeserializeFromJson stores that index in vertexStart. With the switch on, Merge and
 * ApplyTo use MergeIncrementalVertices to splice those points into the target's list at that index
 * instead of replacing the list.
 */
namespace Port
{
  //using Com.ValbeRex.Vsml;
  using System.Collections.Generic;
  using System;
  using System.Linq;
  using System.Reflection.Emit;





  public class SketchMeshUpdate : ContentPaintedUpdate
  {
    public UpdateValue<Vec3List> vertices;
    public UpdateValue<SketchState> state;
    public UpdateValue<Vec3> center;
    public UpdateValue<Vec3> extents;

    /// <summary>
    /// This is set only through SetIncrementalEditsHack and is not copied by the copy constructor,
    /// so clones serialize full vertex lists.
    /// </summary>
    bool incrementalEdits;
    /// <summary>
    /// The index in the target list where received points begin; it is read from JSON and copied
    /// with the update.
    /// </summary>
    int vertexStart;

    const string vertexStartKey = "vert-start";
    const string sketchStateKey = "sketch-state";
    const string sketchCenterKey = "sketch-center";
    const string sketchExtentsKey = "sketch-extents";

    /// <summary>
    /// Several names share the values 0 and 1, so the aliases compare equal to Completed and
    /// Drawing.
    /// </summary>
    public enum SketchState
    {
      Completed = 0,
      Drawing = 1,
      COMPLETE = Completed, End = Completed, IN_PROGRESS = Drawing, Start = Drawing,
    }

    public SketchMeshUpdate() : base() { }
    public SketchMeshUpdate(string id) : base(id) { }
    public SketchMeshUpdate(SketchMeshUpdate that) : base(that)
    {
      vertices = that.vertices;
      state = that.state;
      center = that.center;
      extents = that.extents;
      vertexStart = that.vertexStart;
    }

    internal override void SetIncrementalEditsHack(bool on)
    {
      incrementalEdits = on;
    }

    internal override Content AsContent(Api api)
    {
      return new SketchMesh(this);
    }

    public override ContentUpdate Clone() { return new SketchMeshUpdate(this); }
    public override ContentUpdate CloneEmpty() { return new SketchMeshUpdate(); }

    internal override void Merge(ContentUpdate _dst)
    {
      base.Merge(_dst);

      var dst = _dst as SketchMeshUpdate;
      if (dst == null)
        return;

      if (!Experimental.IncrementalEdits)
      {
        if (vertices.isNotIgnore)
          dst.vertices = vertices;
      }
      else
      {
        MergeIncrementalVertices(dst);
      }

      if (state.isNotIgnore)
        dst.state = state;
      if (center.isNotIgnore)
        dst.center = center;
      if (extents.isNotIgnore)
        dst.extents = extents;
    }

    internal override void ApplyTo(Api api, ContentUpdate _dst, bool addToMe = false)
    {
      base.ApplyTo(api, _dst, addToMe);

      var dst = _dst as SketchMeshUpdate;
      if (dst == null)
        return;

      if (!Experimental.IncrementalEdits)
      {
        if (vertices.isSet)
          dst.vertices = vertices.value;
      }
      else
      {
        MergeIncrementalVertices(dst);
      }

      if (state.isSet)
        dst.state = state;
      if (center.isSet)
        dst.center = center;
      if (extents.isSet)
        dst.extents = extents;
    }

    /// <summary>
    /// The cases are tested in order. A Remove clears the target, and an unset field does nothing.
    /// A start outside 1..2047 replaces the whole list, and an empty source does nothing. Otherwise
    /// the target grows and points are written from vertexStart. Example: the target holds 5
    /// points, vertexStart is 8 and there are three source points. The loop pads the target to 11
    /// with copies of the first source point, then indices 8 to 10 take the source points, leaving
    /// indices 5 to 7 as copies.
    /// </summary>
    void MergeIncrementalVertices(SketchMeshUpdate dst)
    {
      if (vertices.isRemove)
      {
        dst.vertices.Remove();
        return;
      }
      if (!vertices.isSet)
        return;

      if (vertexStart <= 0 || vertexStart >= 2048)
      {
        dst.vertices = vertices.value;
        return;
      }

      if (vertices.value == null || vertices.value.points == null || vertices.value.points.Count < 1)
        return;

      if (dst.vertices.value == null)
        dst.vertices.value = new Vec3List();
      dst.vertices.action = UpdateAction.Set;
      var src = vertices.value.points;
      var target = dst.vertices.value.points;
      while (target.Count < vertexStart + src.Count)
        target.Add(vertices.value.points[0]); // placeholder, will be replaced
      for (int i = 0; i < src.Count; i++)
        target[vertexStart + i] = src[i];
    }

    public override SimpleJSON.JSONNode SerializeToJson()
    {
      var n = base.SerializeToJson();
      if (vertices.isSet)
      {
        if (Experimental.IncrementalEdits && incrementalEdits)
        {
          IncrementalSerializeToJson(n);
        }
        else
        {
          n["v"] = vertices.value.SerializeToJson();
        }
      }
      if (state.isSet)
        n[sketchStateKey].AsInt = (int)state.value;
      if (center.isSet)
        n[sketchCenterKey] = center.value.SerializeToJson();
      if (extents.isSet)
        n[sketchExtentsKey] = extents.value.SerializeToJson();
      return n;
    }

    void IncrementalSerializeToJson(SimpleJSON.JSONNode node)
    {
      if (vertices.value == null || vertices.value.points == null)
        return;
      // Lists of three points or fewer go out whole, with no start key. A freshly deserialized
      // update then keeps vertexStart at 0, so its merge replaces the list.
      if (vertices.value.points.Count <= 3)
      {
        node["v"] = vertices.value.SerializeToJson();
        return;
      }
      // With 10 points, start is 7, so points 7, 8 and 9 are sent along with a vert-start of 7.
      var start = vertices.value.points.Count - 3;
      node["v"] = vertices.value.SerializeToJsonFrom(start);
      node[vertexStartKey].AsInt = start;
    }


    public override void DeserializeFromJson(SimpleJSON.JSONNode n)
    {
      base.DeserializeFromJson(n);
      SimpleJSON.JSONNode child;
      if ((child = n["v"]) != null)
        vertices.Set(Vec3List.FromJson(child));
      if ((child = n[vertexStartKey]) != null)
        vertexStart = child.AsInt;
      if ((child = n[sketchStateKey]) != null)
        state = (SketchState)child.AsInt;
      if ((child = n[sketchCenterKey]) != null)
        center = Vec3.FromJson(child);
      if ((child = n[sketchExtentsKey]) != null)
        extents = Vec3.FromJson(child);
    }
  }
}
