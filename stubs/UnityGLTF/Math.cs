// Stand-in for UnityGLTF's GLTF.Math: the plain value types of the glTF schema (right-handed, as in the file).
namespace GLTF.Math
{
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public static readonly Vector2 Zero = new Vector2(0, 0), One = new Vector2(1, 1);
    }

    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static readonly Vector3 Zero = new Vector3(0, 0, 0), One = new Vector3(1, 1, 1);
    }

    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
    }

    public struct Color
    {
        public float R, G, B, A;
        public Color(float r, float g, float b, float a) { R = r; G = g; B = b; A = a; }
        public static readonly Color White = new Color(1, 1, 1, 1), Black = new Color(0, 0, 0, 1);
    }

    public struct Quaternion
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static readonly Quaternion Identity = new Quaternion(0, 0, 0, 1);
    }

    // column-major, as glTF stores it: M[column * 4 + row]
    public class Matrix4x4
    {
        public readonly float[] M = new float[16];
        public Matrix4x4(float[] columnMajor) { System.Array.Copy(columnMajor, M, 16); }
    }
}
