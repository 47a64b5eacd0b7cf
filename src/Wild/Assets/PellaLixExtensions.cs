/*
 * Extension methods that turn a pellalix mesh and transform into Unity and WildMath types.
 * GetMeshChannels derives channel flags from which mesh data is present. Both transform methods
 * use an explicit 3x3 matrix when it is not null, and fall back to the quaternion and scale
 * otherwise, with translation added in either case.
 */
using UnityEngine;

namespace Wild.Assets
{
    public static class PellaLixExtensions
    {
        /// <summary>
        /// Return MeshChannels that are present in the mesh
        /// </summary>
        public static MeshChannels GetMeshChannels(this pellalix.Mesh mesh)
        {
            // Position is always set, and other flags are OR'd in only when their data exists:
            // normals present with uvcount 0 gives Position | Normal.
            MeshChannels channels = MeshChannels.Position;
            if (mesh.normals != null)
            {
                channels |= MeshChannels.Normal;
            }
            if (mesh.uvcount > 0)
            {
                channels |= MeshChannels.UV0;
            }

            return channels;
        }

        /// <summary>
        /// Return the transform as a UnityEngine.Matrix4x4
        /// </summary>
        public static Matrix4x4 GetMatrix(this pellalix.Transform t)
        {
            System.Numerics.Vector3 T = (System.Numerics.Vector3)t.translation;

            if (t.matrix != null)
            {
                var M = t.matrix;
                // The nine values are read column-major, so M[0..2] form the first column, and the
                // translation fills the fourth column with w set to 1.
                return new Matrix4x4(
                    new Vector4((float)M[0], (float)M[1], (float)M[2], 0.0f),
                    new Vector4((float)M[3], (float)M[4], (float)M[5], 0.0f),
                    new Vector4((float)M[6], (float)M[7], (float)M[8], 0.0f),
                    new Vector4((float)T.X, (float)T.Y, (float)T.Z, 1.0f));
            }

            // With no matrix, translation, rotation and scale are combined through TRS.
            return Matrix4x4.TRS(Wild.Unity.Numerics.Convert(T),
                Wild.Unity.Numerics.Convert(t.quaternion), Wild.Unity.Numerics.Convert(t.scale));
        }

        /// <summary>
        /// Return the transform as a WildMath.Matrix3x3Double3 (to do further computations)
        /// </summary>
        public static WildMath.Matrix3x3Double3 GetMatrix3x3Double3(this pellalix.Transform t)
        {
            // Translation components go straight into the WildMath vector, without the float
            // Vector3 cast used in GetMatrix.
            pellalix.Double3 T = t.translation;

            if (t.matrix != null)
            {
                return new WildMath.Matrix3x3Double3(
                WildMath.Matrix3x3.FromColumnMajor(t.matrix), new WildMath.Double3(T.x, T.y, T.z)
                );
            }

            return new WildMath.Matrix3x3Double3(
                WildMath.Matrix3x3.RS(Wild.Unity.Numerics.Convert(t.quaternion),
                Wild.Unity.Numerics.Convert(t.scale)),
                new WildMath.Double3(T.x, T.y, T.z)
            );
        }
    }
}
