/*
 * Binds a distance measurement content item to its DistanceContentView and reports it as DISTANCE
 * content in the measurements visibility layer. UpdateContent copies each set field of a
 * DistanceUpdate onto the view, and the view's setters rebuild the caps, span, label and reference
 * lines. When the view reports that reference line objects were added or removed, the effects get
 * the refreshed list of child renderers.
 */
using System;

using UnityEngine;

namespace Wild
{
  public class DistanceContentVC : SpaceObjectVC
  {
    [SerializeField] private DistanceContentView view;

    Port.Distance distance; // Port.Distance

    public override SpaceObject.Type contentType
    {
      get
      {
        return SpaceObject.Type.DISTANCE;
      }
    }

    protected override Wildspace.VisibilityClass visibilityClass
    {
      get
      {
        return Wildspace.VisibilityClass.Generic;
      }
    }

    protected override string visibilityClassLayerId
    {
      get
      {
        return "_measures_";
      }
    }

    protected override string visibilityClassLayerName
    {
      get
      {
        return "measurements";
      }
    }

    public override Port.Content3d content
    {
      get
      {
        return distance;
      }

      protected set
      {
        // This is an `as` cast, so content that is not a Port.Distance is stored as null.
        distance = value as Port.Distance;
      }
    }

    public override Bounds GetBounds()
    {
      return WildMath.WildMathExtensions.TransformBounds(transform.localToWorldMatrix, ComputeLocalBounds());
    }

    /// <summary>
    /// Returns a box centred on the origin, with the length on x and the raw displayScale on y and
    /// z. For example, length 3 and displayScale 0.5 give size (3, 0.5, 0.5). GetBounds maps this
    /// box through the local-to-world matrix.
    /// </summary>
    protected override Bounds ComputeLocalBounds()
    {
      Port.Distance realDistance = (Port.Distance)content;
      Vector3 size = new Vector3(realDistance.length, realDistance.displayScale, realDistance.displayScale);
      return new Bounds(Vector3.zero, size);
    }

    public override void Init(SpaceVC space, Port.Content3d content, Port.Content3dUpdate update, Port.Content3d link3d, InitParams initParams = null)
    {
      base.Init(space, content, update, link3d, initParams);
    }

    protected override void UpdateContent(Port.Content co, Port.ContentUpdate update)
    {
      base.UpdateContent(co, update);

      Port.DistanceUpdate distanceUpdate = update as Port.DistanceUpdate;
      if (distanceUpdate == null)
      {
        return;
      }

      // Display scale is applied before length, and both setters run the view's length layout, so
      // the final layout uses both new values.
      if (distanceUpdate.displayScale.isSet)
      {
        view.displayScale = distanceUpdate.displayScale.value;
      }
      if (distanceUpdate.length.isSet)
      {
        view.length = distanceUpdate.length.value;
      }
      if (distanceUpdate.startRef.isSet)
      {
        view.startRef = PortSdk.PortVec(distanceUpdate.startRef.value);
      }
      if (distanceUpdate.endRef.isSet)
      {
        view.endRef = PortSdk.PortVec(distanceUpdate.endRef.value);
      }

      Utils.Units.DistanceSystem parsedDistanceSystem;
      // The unit string is parsed ignoring case. A string that matches no DistanceSystem name
      // leaves the current unit unchanged.
      if (distanceUpdate.displayUnit.isSet &&
          Enum.TryParse<Utils.Units.DistanceSystem>(distanceUpdate.displayUnit.value, true, out parsedDistanceSystem))
      {
        view.displayUnit = parsedDistanceSystem;
      }
      // The flag is cleared before the refresh, so the renderers are refreshed again only after
      // another reference line is added or removed.
      if (view.renderersDirty)
      {
        view.renderersDirty = false;
        this.effects.UpdateRenderers(GetComponentsInChildren<Renderer>());
      }
    }
  }
}
