// Stand-in for UnityGLTF.Extensions.SchemaExtensions: conversions between glTF's right-handed values and
// Unity's left-handed ones (X is mirrored, faces flipped, V flipped), and the plain copies ("Raw") of
// glTF vectors and colours into Unity types.
using System;
using GLTF;
using GLTF.Schema;
using UnityEngine;

namespace UnityGLTF.Extensions
{
    public static class SchemaExtensions
    {
        public static readonly GLTF.Math.Vector3 CoordinateSpaceConversionScale = new GLTF.Math.Vector3(-1, 1, 1);
        public static readonly GLTF.Math.Vector4 TangentSpaceConversionScale = new GLTF.Math.Vector4(-1, 1, 1, -1);
        public static bool CoordinateSpaceConversionRequiresHandednessFlip =>
            CoordinateSpaceConversionScale.X * CoordinateSpaceConversionScale.Y * CoordinateSpaceConversionScale.Z < 0f;

        static Vector3 Convert(GLTF.Math.Vector3 v) => new Vector3(v.X * CoordinateSpaceConversionScale.X, v.Y * CoordinateSpaceConversionScale.Y, v.Z * CoordinateSpaceConversionScale.Z);
        static Quaternion Convert(GLTF.Math.Quaternion q)
        {
            var flip = CoordinateSpaceConversionRequiresHandednessFlip ? -1f : 1f;
            var axis = Convert(new GLTF.Math.Vector3(q.X, q.Y, q.Z)) * flip;
            return new Quaternion(axis.x, axis.y, axis.z, q.W);
        }

        // the node's local position, rotation and scale in Unity's space (from TRS or from its matrix)
        public static void GetUnityTRSProperties(this Node node, out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            if (node.UseTRS)
            {
                position = Convert(node.Translation);
                rotation = Convert(node.Rotation);
                scale = new Vector3(node.Scale.X, node.Scale.Y, node.Scale.Z);
                return;
            }
            var m = new Matrix4x4();
            for (var i = 0; i < 16; i++) m[i] = node.Matrix.M[i];
            var c = Matrix4x4.Scale(Convert(GLTF.Math.Vector3.One));
            m = c * m * c;
            position = m.GetPosition();
            Vector3 x = m.GetColumn(0), y = m.GetColumn(1), z = m.GetColumn(2);
            scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f) scale.x = -scale.x;
            rotation = Quaternion.LookRotation(z, y);
        }

        public static Vector2 ToUnityVector2Raw(this GLTF.Math.Vector2 v) => new Vector2(v.X, v.Y);
        public static Vector3 ToUnityVector3Raw(this GLTF.Math.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public static Vector4 ToUnityVector4Raw(this GLTF.Math.Vector4 v) => new Vector4(v.X, v.Y, v.Z, v.W);
        public static Color ToUnityColorRaw(this GLTF.Math.Color c) => new Color(c.R, c.G, c.B, c.A);

        public static Vector2[] ToUnityVector2Raw(this GLTF.Math.Vector2[] a) => Array.ConvertAll(a, ToUnityVector2Raw);
        public static Vector3[] ToUnityVector3Raw(this GLTF.Math.Vector3[] a) => Array.ConvertAll(a, ToUnityVector3Raw);
        public static Vector4[] ToUnityVector4Raw(this GLTF.Math.Vector4[] a) => Array.ConvertAll(a, ToUnityVector4Raw);
        public static Color[] ToUnityColorRaw(this GLTF.Math.Color[] a) => Array.ConvertAll(a, ToUnityColorRaw);
        public static int[] ToIntArrayRaw(this uint[] a) => Array.ConvertAll(a, v => (int)v);

        public static void ConvertVector3CoordinateSpace(ref AttributeAccessor attributeAccessor, GLTF.Math.Vector3 coordinateSpaceCoordinateScale)
        {
            var a = attributeAccessor.AccessorContent.AsVec3s;
            for (var i = 0; i < a.Length; i++)
                a[i] = new GLTF.Math.Vector3(a[i].X * coordinateSpaceCoordinateScale.X, a[i].Y * coordinateSpaceCoordinateScale.Y, a[i].Z * coordinateSpaceCoordinateScale.Z);
        }

        public static void ConvertVector4CoordinateSpace(ref AttributeAccessor attributeAccessor, GLTF.Math.Vector4 coordinateSpaceCoordinateScale)
        {
            var a = attributeAccessor.AccessorContent.AsVec4s;
            var s = coordinateSpaceCoordinateScale;
            for (var i = 0; i < a.Length; i++) a[i] = new GLTF.Math.Vector4(a[i].X * s.X, a[i].Y * s.Y, a[i].Z * s.Z, a[i].W * s.W);
        }

        // reverses the winding of each triangle (the mirror turns front faces into back faces)
        public static void FlipFaces(ref AttributeAccessor attributeAccessor)
        {
            var a = attributeAccessor.AccessorContent.AsUInts;
            for (var i = 0; i + 2 < a.Length; i += 3) (a[i], a[i + 2]) = (a[i + 2], a[i]);
        }

        // glTF's V runs down from the top of the image, Unity's up from the bottom
        public static void FlipTexCoordArrayV(ref AttributeAccessor attributeAccessor)
        {
            var a = attributeAccessor.AccessorContent.AsVec2s;
            for (var i = 0; i < a.Length; i++) a[i] = new GLTF.Math.Vector2(a[i].X, 1f - a[i].Y);
        }
    }
}
