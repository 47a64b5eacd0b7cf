/*
 * Static helpers that copy mesh data (positions, normals, tangents, UVs, colors and indices) from
 * source arrays or lists into caller-allocated output arrays starting at outBase, applying a
 * transform or index offset on the way. Overloads taking a flat float array read it as packed xyz
 * triples and ignore trailing floats, while the start/count overloads read a window of the source.
 * No method allocates or resizes output, so outVecs must already hold outBase plus the written
 * count. Positions use the affine matrix, and normals use the inverse transpose and are
 * renormalized.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Wild.Unity {
  /// <summary>
  /// Functions for transforming mesh properties (positions, normals, tangents) in plain arrays, mostly intended for bulk
  /// geometry processing, e.g. as returned from native code.
  /// </summary>
  public static class MeshTransform {
    /// <summary>
    /// Writes one point per input vector; MultiplyPoint3x4 applies rotation, scale and translation
    /// but skips the projective row.
    /// </summary>
    public static void TransformPositions3x4(Matrix4x4 mat, System.Numerics.Vector3 [] inVecs, Vector3 [] outVecs, int outBase) {
      int num = inVecs.Length;
      for (var i = 0; i < num; i++) {
        var v = inVecs[i];
        outVecs[outBase + i] = mat.MultiplyPoint3x4(new Vector3(v.X, v.Y, v.Z));
      }
    }

    public static void TransformPositions3x4(Matrix4x4 mat, Vector3 [] inVecs, int start, int count, Vector3[] outVecs, int outBase) {
      for(var i=0; i < count; i++) {
        outVecs[outBase + i] = mat.MultiplyPoint3x4(inVecs[start + i]);
      }
    }

    public static void TransformPositions3x4(Matrix4x4 mat, IReadOnlyList<Vector3> inVecs, int start, int count, Vector3 [] outVecs, int outBase) {
      for(var i=0; i < count; i++) {
        outVecs[outBase + i] = mat.MultiplyPoint3x4(inVecs[start + i]);
      }
    }

    /// <summary>
    /// Inline form of MultiplyPoint3x4 over packed floats: each output component is a row of the
    /// upper 3x4 block dotted with (x, y, z, 1). For example, 7 floats yield 2 points and the last
    /// float is ignored.
    /// </summary>
    public static void TransformPositions3x4(Matrix4x4 mat, float [] inVecs, Vector3 [] outVecs, int outBase) {
      int num = inVecs.Length/3;
      for (var i = 0; i < num; i++) {
        var ivs = i*3;
        float ix = inVecs[ivs];
        float iy = inVecs[ivs+1];
        float iz = inVecs[ivs+2];
        outVecs[outBase + i] = new Vector3(
          ix * mat.m00 + iy * mat.m01 + iz * mat.m02 + mat.m03,
          ix * mat.m10 + iy * mat.m11 + iz * mat.m12 + mat.m13,
          ix * mat.m20 + iy * mat.m21 + iz * mat.m22 + mat.m23);
      }
    }

    /// <summary>
    /// Same as the float Matrix4x4 overload, but the linear part r and the translation t come in
    /// separately; each component is summed in the operand types and only then cast to float.
    /// </summary>
    public static void TransformPositions3x4(WildMath.Matrix3x3 r, WildMath.Double3 t, float [] inVecs, Vector3 [] outVecs, int outBase) {
      int num = inVecs.Length / 3;
      for (var i = 0; i < num; i++) {
        var ivs = i * 3;
        float ix = inVecs[ivs];
        float iy = inVecs[ivs + 1];
        float iz = inVecs[ivs + 2];
        outVecs[outBase + i] = new Vector3(
          (float)(ix * r.m00 + iy * r.m01 + iz * r.m02 + t.x),
          (float)(ix * r.m10 + iy * r.m11 + iz * r.m12 + t.y),
          (float)(ix * r.m20 + iy * r.m21 + iz * r.m22 + t.z));
      }
    }
    public static void TransformTangents(Matrix4x4 mat, IReadOnlyList<Vector4> inVecs, int start, int count, Vector4 [] outVecs, int outBase) {
      // the reason for the separate scalar multiplication is that transformation matrices can flip handedness by
      // negative scale, flipping the handedness of the tangent basis; the w component indicates the orientation of the
      // bitangents with respect to the corresponding normal.
      float scalarMul = System.Math.Sign(mat.determinant);
      for (var i = 0; i < count; i++) {
        var v = inVecs[start+i];
        var xArtOut = mat.MultiplyVector(v).normalized;
        // w is scaled by sign(det): a mirroring matrix with det -1 turns w = 1 into -1, and a
        // singular matrix gives w = 0.
        outVecs[outBase + i] = new Vector4(xArtOut.x, xArtOut.y, xArtOut.z, scalarMul*v.w);
      }
    }

    public static void TransformNormals(Matrix4x4 mat, System.Numerics.Vector3[] inVecs, Vector3[] outVecs, int outBase) {
      int num = inVecs.Length;
     // The inverse transpose keeps normals perpendicular to surfaces under non-uniform scale; for
     // example, scaling x by 2 scales a normal's x by 1/2 before renormalizing. MultiplyVector
     // ignores translation.
     var normMat = mat.inverse.transpose;
      for (var i = 0; i < num; i++) {
        var v = inVecs[i];
        outVecs[outBase + i] = normMat.MultiplyVector(new Vector3(v.X, v.Y, v.Z)).normalized;
      }
    }

    public static void TransformNormals(Matrix4x4 mat, Vector3 [] inVecs, int start, int count, Vector3[] outVecs, int outBase) {
      var normMat = mat.inverse.transpose;
      for(var i=0; i < count; i++) {
        outVecs[outBase + i] = normMat.MultiplyVector(inVecs[start + i]).normalized;
      }
    }

    public static void TransformNormals(Matrix4x4 mat, IReadOnlyList<Vector3> inVecs, int start, int count, Vector3 [] outVecs, int outBase) {
      var normMat = mat.inverse.transpose;
      for(var i=0; i < count; i++) {
        outVecs[outBase + i] = normMat.MultiplyVector(inVecs[start + i]).normalized;
      }
    }

    public static void TransformNormals(Matrix4x4 mat, float [] inVecs, Vector3 [] outVecs, int outBase) {
      int num = inVecs.Length/3;
      var normMat = mat.inverse.transpose;
      for (var i = 0; i < num; i++) {
        var ivs = i*3;
        outVecs[outBase + i] = normMat.MultiplyVector(new Vector3(inVecs[ivs], inVecs[ivs+1], inVecs[ivs+2])).normalized;
      }
    }

    /// <summary>
    /// Takes the matrix's NormalTransform instead of inverting here, and normalizes by hand.
    /// </summary>
    public static void TransformNormals(WildMath.Matrix3x3 mat, float[] inVecs, Vector3[] outVecs, int outBase) {
      int num = inVecs.Length / 3;
      var normMat = mat.NormalTransform;
      var zero = Vector3.zero;
      for (var i = 0; i < num; i++) {
        var ivs = i * 3;
        float x = inVecs[ivs];
        float y = inVecs[ivs + 1];
        float z = inVecs[ivs + 2];
        var ox = x * normMat.m00 + y * normMat.m01 + z * normMat.m02;
        var oy = x * normMat.m10 + y * normMat.m11 + z * normMat.m12;
        var oz = x * normMat.m20 + y * normMat.m21 + z * normMat.m22;
        // A result of length 1e-15 or less, such as one from a zero input normal, is written as
        // the zero vector instead of being divided.
        var norm = (float)System.Math.Sqrt(ox * ox + oy * oy + oz * oz);
        outVecs[outBase + i] = norm > 1e-15f ? new Vector3((float)(ox / norm), (float)(oy / norm), (float)(oz / norm)) : zero;
      }
    }

    /// <summary>
    /// Block-copies the whole float array as raw bytes into outVecs from outBase, reading
    /// consecutive floats as x, y pairs. The destination bound given to Buffer.MemoryCopy is the
    /// byte size left after outBase, and MemoryCopy throws if the source is larger.
    /// </summary>
    public static unsafe void CopyVec2(float[] inVecs, Vector2[] outVecs, int outBase) {
      int extraNumOutVec2 = (outVecs.Length - outBase) * 2;
      int extraNumOutBytes = extraNumOutVec2 * sizeof(float);
      int srcNumBytes = System.Buffer.ByteLength(inVecs);
      fixed (void* src = &inVecs[0])
      fixed (void* dst = &outVecs[outBase]) {
        System.Buffer.MemoryCopy(src, dst, extraNumOutBytes, srcNumBytes);
      }
    }

    public static void CopyVec2(IReadOnlyList<Vector2> inVecs, int start, int count, Vector2[] outVecs, int outBase) {
      for(var i=0; i < count; i++) {
        outVecs[outBase + i] = inVecs[start + i];
      }
    }

    public static void CopyColor32(IReadOnlyList<Color32> inVecs, int start, int count, Color32[] outVecs, int outBase) {
      for(var i=0; i < count; i++) {
        outVecs[outBase + i] = inVecs[start + i];
      }
    }

    /// <summary>
    /// Swaps the first two indices of every triangle, so (a, b, c) becomes (b, a, c) and the
    /// winding reverses, and adds vertexOffset to each; triangles keep their relative position
    /// after outBase.
    /// </summary>
    public static void FlipTriangleWindings(int[] inTris, int[] outTris, int outBase, int vertexOffset) {
      for (int i = 0; i < inTris.Length; i += 3) {
        int j = outBase + i;
        outTris[j] = inTris[i + 1] + vertexOffset;
        outTris[j + 1] = inTris[i + 0] + vertexOffset;
        outTris[j + 2] = inTris[i + 2] + vertexOffset;
      }
    }

    /// <summary>
    /// Also reports the smallest and largest raw index, taken before vertexOffset is added:
    /// triangle (4, 7, 5) with offset 10 writes (17, 14, 15) and yields min 4 and max 7. With no
    /// triangles, min stays int.MaxValue and max stays 0, and max never drops below 0.
    /// </summary>
    public static void FlipTriangleWindingsAndGetRange(int[] inTris, int[] outTris, int outBase, int vertexOffset, out int minVertex, out int maxVertex) {
      int i0 = int.MaxValue, i1 = 0;
      for (int i = 0; i < inTris.Length; i += 3) {
        int j  = outBase + i;
        int a0 = inTris[i];
        int a1 = inTris[i + 1];
        int a2 = inTris[i + 2];

        outTris[j]     = a1 + vertexOffset;
        outTris[j + 1] = a0 + vertexOffset;
        outTris[j + 2] = a2 + vertexOffset;

        i0 = a0 < i0 ? a0 : i0;
        i0 = a1 < i0 ? a1 : i0;
        i0 = a2 < i0 ? a2 : i0;

        i1 = a0 > i1 ? a0 : i1;
        i1 = a1 > i1 ? a1 : i1;
        i1 = a2 > i1 ? a2 : i1;
      }

      minVertex = i0;
      maxVertex = i1;
    }

    /// <summary>
    /// Rebases each index by vertexOffset without changing order; for example, index 3 with offset
    /// 100 becomes 103.
    /// </summary>
    public static void CopyIndices(int[] inIndices, int[] outIndices, int outBase, int vertexOffset) {
      for(var i=0; i < inIndices.Length; i++) {
        outIndices[outBase + i] = inIndices[i] + vertexOffset;
      }
    }

    /// <summary>
    /// Same as CopyIndices, but also returns the range of the indices before the offset; empty
    /// input leaves min at int.MaxValue and max at 0.
    /// </summary>
    public static void CopyIndicesAndGetRange(int[] inIndices, int[] outIndices, int outBase, int vertexOffset, out int minVertex, out int maxVertex) {
      int i0 = int.MaxValue, i1 = 0;
      for(var i=0; i < inIndices.Length; i++) {
        var j = inIndices[i];
        i0 = j < i0 ? j : i0;
        i1 = j > i1 ? j : i1;
        outIndices[outBase + i] = j + vertexOffset;
      }

      minVertex = i0;
      maxVertex = i1;
    }

    static List<SubmeshInfo> SubmeshifyTriangles(int[] indices, int vertLimit) {
      var map = new Dictionary<int, int>(vertLimit);
      var submeshes = new List<SubmeshInfo>();
      var part = new List<int>();
      var vertMap = new int[vertLimit];

      for(var i=0; i < indices.Length; i += 3) {
        var v0 = indices[i + 0];
        var v1 = indices[i + 1];
        var v2 = indices[i + 2];
        var seenV0 = map.TryGetValue(v0, out int i0);
        var seenV1 = map.TryGetValue(v1, out int i1);
        var seenV2 = map.TryGetValue(v2, out int i2);
        var numNew = (seenV0 ? 0 : 1) + (seenV1 ? 0 : 1) + (seenV2 ? 0 : 1);
        if (map.Count + numNew > vertLimit) {
          submeshes.Add(new SubmeshInfo { indices = part, vertices = vertMap });
          map.Clear();
          part = new List<int>();
          vertMap = new int[vertLimit];
        }
        map[v0] = i0 = map.Count;
        map[v1] = i1 = map.Count;
        map[v2] = i2 = map.Count;

        vertMap[i0] = v0;
        vertMap[i1] = v1;
        vertMap[i2] = v2;
      }
      if (map.Count > 0) {
        submeshes.Add(new SubmeshInfo { indices = part, vertices = vertMap });
      }
      return submeshes;
    }

    public struct SubmeshInfo {
      public List<int> indices;
      public int[] vertices;
    }
  }
}
