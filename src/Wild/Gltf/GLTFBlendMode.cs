/*
 * Lists the three glTF material alpha modes, Opaque, Mask and Blend, numbered 0 to 2.
 */
namespace Wild.Gltf
{
    public enum GLTFBlendMode
    {
        Opaque = 0,
        Mask = 1,
        Blend = 2,
    }
}
