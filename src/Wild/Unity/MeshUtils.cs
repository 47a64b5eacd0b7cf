/*
 * Estimates a mesh's GPU memory as index bytes plus vertex bytes, summing the submesh index counts
 * and the per-attribute sizes read from the mesh's vertex layout.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Wild.Unity {
  public static class MeshUtils {
    private static List<VertexAttributeDescriptor> vertexAttrList;

    // returns an estimate in bytes
    public static uint EstimateGPUMemory(Mesh m) {
      // A single static list is created on first use and refilled by GetVertexAttributes on each
      // call, so no list is allocated per call after that.
      if (vertexAttrList == null) {
        vertexAttrList = new List<VertexAttributeDescriptor>(8);
      }

      int numVerts = m.vertexCount;
      int numSubMeshes = m.subMeshCount;

      // get the total index count
      uint numIndices = 0;
      for (int i = 0; i < numSubMeshes; i++) {
        numIndices += m.GetIndexCount(i);
      }

      // accumulate vertex bytes from the attributes
      m.GetVertexAttributes(vertexAttrList);
      uint vertexSizeBytes = 0;
      // Vertex stride is the sum of component size times dimension: a Float32 position (3), a
      // Float32 normal (3) and a Float32 UV (2) give 12 + 12 + 8 = 32 bytes.
      for (int i = 0; i < vertexAttrList.Count; i++) {
        var attr = vertexAttrList[i];

        switch (attr.format) {
          case VertexAttributeFormat.Float32:
          case VertexAttributeFormat.SInt32:
          case VertexAttributeFormat.UInt32:
            vertexSizeBytes += (uint) ( 4 * attr.dimension );
            break;
          case VertexAttributeFormat.Float16:
          case VertexAttributeFormat.SNorm16:
          case VertexAttributeFormat.UNorm16:
          case VertexAttributeFormat.UInt16:
          case VertexAttributeFormat.SInt16:
            vertexSizeBytes += (uint) ( 2 * attr.dimension );
            break;
          case VertexAttributeFormat.UInt8:
          case VertexAttributeFormat.SInt8:
          case VertexAttributeFormat.SNorm8:
          case VertexAttributeFormat.UNorm8:
            vertexSizeBytes += (uint) ( attr.dimension );
            break;
          // Any format not listed here throws instead of being counted at a guessed size.
          default:
            throw new System.NotImplementedException("Unhandled VertexAttributeFormat : " + attr.format);
        }
      }

      // accumulate index bytes with a multiply
      uint indexSizeBytes;
      switch (m.indexFormat) {
        case IndexFormat.UInt16:
          indexSizeBytes = (uint) sizeof(short);
          break;
        case IndexFormat.UInt32:
          indexSizeBytes = (uint) sizeof(int);
          break;
        default:
          throw new System.NotImplementedException("Unhandled IndexFormat : " + m.indexFormat);
      }

      // For example, 24 vertices at 32 bytes plus 36 UInt16 indices give 768 + 72 = 840 bytes;
      // padding and textures are not counted.
      return numIndices * indexSizeBytes + (uint) numVerts * vertexSizeBytes;
    }
  }
}
