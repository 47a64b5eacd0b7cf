/*
 * Physics raycasts that keep only hits whose ColliderData passes a Wildspace.RaycastMask.
 * ColliderData is looked up on the collider, or else on its attached rigidbody, and colliders
 * without one always pass. Both queries share one static hit buffer, sort hits with
 * Wild.Unity.Utils.NearToFar, and grow the buffer for later calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
//using Wild.Packages;
using Wild.Unity;

namespace Wild
{
  public static class Raycast
  {
    static NearToFarComparer hitComparer = new NearToFarComparer();
    private static int hitLimit = 1024;
    /// <summary>
    /// Starts at 32 entries; RaycastNonAlloc returns at most as many hits as the array holds.
    /// </summary>
    private static RaycastHit[] hitBuffer = new RaycastHit[32];

    /// <summary>
    /// Returns the first sorted hit whose mask contains every flag of raycastMask. Null or
    /// destroyed colliders are skipped.
    /// </summary>
    public static bool RaycastNearest(Ray worldRay, float worldDist, LayerMask layerMask,
      QueryTriggerInteraction queryTrigger, Wildspace.RaycastMask raycastMask,
      out RaycastHit hitInfo, out ColliderData colliderData)
    {
      var buffer = hitBuffer;
      int hitCount = Physics.RaycastNonAlloc(worldRay, buffer, worldDist, layerMask, queryTrigger);
      if(hitCount > 0)
      {
        AdjustHitBuffer(hitCount);
        if(hitCount > 1)
          Array.Sort(buffer, 0, hitCount, hitComparer);
        for(int i = 0; i < hitCount; i++)
        {
          var col = buffer[i].collider;
          if(col)
          {
            var colData = col.GetComponent<ColliderData>();
            if(!colData && col.attachedRigidbody)
              colData = col.attachedRigidbody.GetComponent<ColliderData>();
            if(!colData || colData.raycastMask.HasFlag(raycastMask))
            {
              colliderData = colData;
              hitInfo = buffer[i];
              return true;
            }
          }
        }
      }

      hitInfo = new RaycastHit();
      colliderData = null;
      return false;
    }

    /// <summary>
    /// Returns the shared buffer with accepted hits compacted into its first hitCount entries; the
    /// later entries are stale and the next query overwrites the array. A hit passes if its mask
    /// shares any bit with raycastMask, so for a request of 0b011 a mask of 0b001 passes here but
    /// fails RaycastNearest.
    /// </summary>
    public static RaycastHit[] RaycastAll(Ray worldRay, float worldDist, LayerMask layerMask,
      QueryTriggerInteraction queryTrigger, Wildspace.RaycastMask raycastMask,
      out int hitCount)
    {
      var buffer = hitBuffer;
      hitCount = Physics.RaycastNonAlloc(worldRay, buffer, worldDist, layerMask, queryTrigger);
      uint newRaycastMask = (uint)raycastMask;
      if(hitCount > 0)
      {
        AdjustHitBuffer(hitCount);
        if(hitCount > 1)
          Array.Sort(buffer, 0, hitCount, hitComparer);

        int prunedHitCount = 0;
        for(int i = 0; i < hitCount; i++)
        {
          var col = buffer[i].collider;
          if(col)
          {
            var colData = col.GetComponent<ColliderData>();
            if(!colData && col.attachedRigidbody)
              colData = col.attachedRigidbody.GetComponent<ColliderData>();
            if(!colData || ((uint)colData.raycastMask & newRaycastMask) != 0)
            {
              if(i != prunedHitCount)
                buffer[prunedHitCount] = buffer[i];
              prunedHitCount++;
            }
          }
        }
        hitCount = prunedHitCount;
      }
      return buffer;
    }

    /// <summary>
    /// Doubles the buffer up to hitLimit when hits fill more than half of it: 20 hits in 32 slots
    /// gives 64. The running call keeps its local reference to the old array.
    /// </summary>
    private static void AdjustHitBuffer(int hitCount)
    {
      if(hitBuffer.Length < hitLimit && hitCount * 2 > hitBuffer.Length)
        hitBuffer = new RaycastHit[Math.Min(hitLimit, hitBuffer.Length * 2)];
    }

    class NearToFarComparer : IComparer<RaycastHit>
    {
      public int Compare(RaycastHit x, RaycastHit y)
      {
        return Wild.Unity.Utils.NearToFar(x, y);
      }
    }
  }
}
