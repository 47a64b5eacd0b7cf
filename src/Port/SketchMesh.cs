/*
 * SketchMesh content ("sm"): exposes vertices, sketch state and bounds from the SketchMeshUpdate
 * it wraps, with a Clone that clones that update.
 */
namespace Port
{
  public class SketchMesh : ContentPainted
  {
    private readonly SketchMeshUpdate _sketchMesh;

    public Vec3List vertices { get { return _sketchMesh.vertices.value; } }
    public SketchMeshUpdate.SketchState state { get { return _sketchMesh.state.value; } }
    /// <summary>
    /// The bounds come from the update's center and extents values.
    /// </summary>
    public Vec3 boundsCenter { get { return _sketchMesh.center.value; } }
    public Vec3 boundsExtents { get { return _sketchMesh.extents.value; } }

    public SketchMeshUpdate sketchMesh { get { return _sketchMesh; } }

    internal SketchMesh(SketchMeshUpdate update) : base(update) { _sketchMesh = update; }
    internal SketchMesh(SketchMesh that, SketchMeshUpdate update) : base(that, update) { _sketchMesh = update; }

    public override Content Clone() { return new SketchMesh(this, _sketchMesh.Clone() as SketchMeshUpdate); }
    /// <summary>
    /// Content type id "sm".
    /// </summary>
    public override string IdType() { return "sm"; }
  }
}
