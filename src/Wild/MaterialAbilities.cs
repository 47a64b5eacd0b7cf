/*
 * Grabbable ability for material content that joins painting only nominally: it reports white and
 * the material's own id, paints nothing, returns an empty result list and has no painted content.
 */
using System.Collections.Generic;
using UnityEngine;
using Port;
using Color = UnityEngine.Color;

namespace Wild
{
    public class MaterialAbilities : SpaceObjectGrabbable, IPaintable
    {
           
         Port.Material material => content as Port.Material;

         public Color currentColor => Color.white;
         public string currentMaterialId => material.materialId;
         public List<PaintResults> Paint(Color color, string materialId)
         {
             return new List<PaintResults>();
         }

         public ContentPainted paintContent => null;

         bool IsColor(Color color)
         {
             return false;
         }
    }

}
