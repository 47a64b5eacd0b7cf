/*
 * Mirrors plain Assimp data types in C#. It declares a float RGBA color, a 4x4 float matrix and
 * enums for post-process steps, shading modes and texture types, each member carrying the Assimp
 * name.
 */
namespace Wild
{
    public struct aiColor4D
    {
        public float r;
        public float g;
        public float b;
        public float a;
    }


    /// <summary>
    /// Sixteen float fields m00 through m33 in declaration order; a struct keeps that sequential
    /// layout by default, which matters for any block copy.
    /// </summary>
    public struct aiMatrix4x4
    {
        public float m00;
        public float m01;
        public float m02;
        public float m03;
        public float m10;
        public float m11;
        public float m12;
        public float m13;
        public float m20;
        public float m21;
        public float m22;
        public float m23;
        public float m30;
        public float m31;
        public float m32;
        public float m33;
    }


    /// <summary>
    /// Both values are single bits, 4 being 1&lt;&lt;2 and 16777216 being 1&lt;&lt;24, so OR-ing
    /// them keeps each one distinct.
    /// </summary>
    public enum aiPostProcessSteps
    {
        aiProcess_MakeLeftHanded = 4,
        aiProcess_FlipWindingOrder = 16777216,
    }


    public enum aiShadingMode
    {
        aiShadingMode_Flat = 1,
        aiShadingMode_Gouraud = 2,
    }


    /// <summary>
    /// Values run from 0 to 12 without gaps, with NONE as 0 and so the default.
    /// </summary>
    public enum aiTextureType
    {
        aiTextureType_NONE = 0,
        aiTextureType_DIFFUSE = 1,
        aiTextureType_SPECULAR = 2,
        aiTextureType_AMBIENT = 3,
        aiTextureType_EMISSIVE = 4,
        aiTextureType_HEIGHT = 5,
        aiTextureType_NORMALS = 6,
        aiTextureType_SHININESS = 7,
        aiTextureType_OPACITY = 8,
        aiTextureType_DISPLACEMENT = 9,
        aiTextureType_LIGHTMAP = 10,
        aiTextureType_REFLECTION = 11,
        aiTextureType_UNKNOWN = 12,
    }
}
