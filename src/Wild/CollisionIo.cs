/*
 * Converts collider lists to and from a compact text form: a version header, then one segment per
 * collider holding position, rotation and scale as comma-separated floats. Flatten writes the
 * segments into a pooled string builder. Unflatten splits the text back level by level, first into
 * segments, then into the three attributes, then into floats, and fills a collection the caller
 * supplies. Malformed pieces are dropped or read as zero rather than raising. Local ids are not
 * written.
 */
using System.Text;
using System.Collections.Generic;
using SimpleJSON;
using UnityEngine;
using System.Globalization;

namespace Wild {
  public class CollisionIo {
    // Format version number
    const string Header1 = "h:1";
    // Separates items of a ColliderCollectionSerializer: h:1 & collider_1 & collider_2
    const string SegmentSeparator = "&";
    const char SegmentSeparatorC = '&';
    // Separates attributes of a ColliderSerializer: position ; rotation ; scale
    const string StructSeparator = ";";
    const char StructSeparatorC = ';';
    // Separates individual floats in vectors and quaternions: 1.23,2.45,4.67
    const string AttributeSeparator = ",";
    const char AttributeSeparatorC = ',';

    // Dump the collider collection into a string
    public static string Flatten(ColliderCollectionSerializer s) {
      if (s == null) return string.Empty;
      return Flatten(s.colliders);
    }

    public static string Flatten(List<ColliderSerializer> list) {
      // The builder comes from Port.Parse.StringBuilderCache and is handed back by
      // GetStringAndRelease, which also produces the result. Example: one collider at (1,2,3) with
      // rotation (0,0,0,1) and scale (1,1,1) gives "h:1&1,2,3;0,0,0,1;1,1,1", and a null or empty
      // list gives just "h:1".
      var cache = Port.Parse.StringBuilderCache.Acquire();
      cache.Append(Header1);
      if (list != null) {
        for (var i = 0; i < list.Count; i++) {
          cache.Append(SegmentSeparator);
          FlattenTo(list[i], cache);
        }
      }
      return Port.Parse.StringBuilderCache.GetStringAndRelease(cache);
    }

    private static void FlattenTo(ColliderSerializer cs, StringBuilder cache) {
      // A null entry writes nothing, leaving an empty segment after its separator; Unflatten skips
      // empty segments, so null entries vanish on the way back.
      if (cs == null) return;
      FlattenTo(cs.position, cache);
      cache.Append(StructSeparator);
      FlattenTo(cs.rotation, cache);
      cache.Append(StructSeparator);
      FlattenTo(cs.scale, cache);
    }

    private static void FlattenTo(Vector3 v, StringBuilder cache) {
      // Invariant culture keeps the decimal point a '.', so a locale that writes decimals with ','
      // cannot collide with the attribute separator.
      cache.Append(v.x.ToString(CultureInfo.InvariantCulture));
      cache.Append(AttributeSeparator);
      cache.Append(v.y.ToString(CultureInfo.InvariantCulture));
      cache.Append(AttributeSeparator);
      cache.Append(v.z.ToString(CultureInfo.InvariantCulture));
    }

    private static void FlattenTo(Quaternion v, StringBuilder cache) {
      cache.Append(v.x.ToString(CultureInfo.InvariantCulture));
      cache.Append(AttributeSeparator);
      cache.Append(v.y.ToString(CultureInfo.InvariantCulture));
      cache.Append(AttributeSeparator);
      cache.Append(v.z.ToString(CultureInfo.InvariantCulture));
      cache.Append(AttributeSeparator);
      cache.Append(v.w.ToString(CultureInfo.InvariantCulture));
    }

    // Recreate a collider collection from a string
    public static void Unflatten(string flat, ColliderCollectionSerializer s) {
      if (s == null) return;
      // The target list is emptied first, so empty text, an unknown header or no valid segments
      // all leave it empty rather than unchanged; s.colliders must be non-null.
      s.colliders.Clear();
      if (string.IsNullOrEmpty(flat)) {
        return;
      }

      var tks = flat.Split(SegmentSeparatorC);
      // The first item is a header
      if (tks == null || tks.Length < 1) {
        return;
      }
      // Different header, different translation: we only know h:1
      if (tks[0] != Header1) {
        return;
      }

      // Continue from 1, the header
      for (var i = 1; i < tks.Length; i++) {
        // A segment that does not split into exactly three parts comes back null and is skipped,
        // so one bad collider does not stop the rest from loading.
        var cs = Unflatten(tks[i]);
        if (cs != null) {
          s.colliders.Add(cs);
        }
      }
    }

    public static ColliderSerializer Unflatten(string flat) {
      if (string.IsNullOrEmpty(flat)) {
        return null;
      }

      var tks = flat.Split(StructSeparatorC);
      // Should be 0:position, 1:rotation, 2:scale
      if (tks == null || tks.Length != 3) {
        return null;
      }

      return new ColliderSerializer {
        position = UnflattenVector3(tks[0]),
        rotation = UnflattenQuaternion(tks[1]),
        scale = UnflattenVector3(tks[2])
      };
    }

    public static Vector3 UnflattenVector3(string flat) {
      var v = new Vector3();
      if (string.IsNullOrEmpty(flat)) {
        return v;
      }

      var tks = flat.Split(AttributeSeparatorC);
      if (tks == null) {
        return v;
      }

      // Missing components stay 0 and any past the expected count are ignored, so "1,2" reads as
      // (1,2,0).
      if (tks.Length >= 1) {
        v.x = UnflattenFloat(tks[0]);
      }
      if (tks.Length >= 2) {
        v.y = UnflattenFloat(tks[1]);
      }
      if (tks.Length >= 3) {
        v.z = UnflattenFloat(tks[2]);
      }
      return v;
    }

    public static Quaternion UnflattenQuaternion(string flat) {
      // new Quaternion() is all zeros, not identity, so an empty rotation part reads as (0,0,0,0).
      var v = new Quaternion();
      if (string.IsNullOrEmpty(flat)) {
        return v;
      }

      var tks = flat.Split(AttributeSeparatorC);
      if (tks == null) {
        return v;
      }
      if (tks.Length >= 1) {
        v.x = UnflattenFloat(tks[0]);
      }
      if (tks.Length >= 2) {
        v.y = UnflattenFloat(tks[1]);
      }
      if (tks.Length >= 3) {
        v.z = UnflattenFloat(tks[2]);
      }
      if (tks.Length >= 4) {
        v.w = UnflattenFloat(tks[3]);
      }

      return v;
    }

    public static float UnflattenFloat(string fv) {
      float f;
      if (float.TryParse(fv, NumberStyles.Float, CultureInfo.InvariantCulture, out f)) {
        return f;
      }
      return 0f;
    }
  }
}
