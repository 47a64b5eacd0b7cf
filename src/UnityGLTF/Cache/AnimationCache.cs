/*
 * Pairs an input and an output glTF accessor for one animation sampler.
 */
namespace UnityGLTF.Cache
{
	public struct AnimationSamplerCacheData
	{
        public GLTF.AttributeAccessor Input;
        public GLTF.AttributeAccessor Output;
    }
}
