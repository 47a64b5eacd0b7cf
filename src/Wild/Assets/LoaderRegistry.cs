using System.Collections.Generic;
using System.IO;
using Port;

namespace Wild.Assets
{
    /// <summary>
    /// Loader registry
    /// </summary>
    public class LoaderRegistry
    {
        /// <summary>
        /// Keys are lowercase extensions with a leading dot, including the compound ".glb.gz".
        /// Values are typed as object so one entry can serve several loader interfaces. A lookup
        /// for an interface the loader does not implement yields null.
        /// </summary>
        private readonly Dictionary<string, object> loaders = new Dictionary<string, object>();

        /// <summary>
        /// Construct loader registry
        /// </summary>
        /// <param name="api">Port client API</param>
        public LoaderRegistry(Api api)
        {
            // One instance per loader kind, shared by every extension that maps to it.
            var byteLoader = new ByteLoader(api);
            var gltfLoader = new GltfLoader(api);
            var textureLoader = new TextureLoader(api);
            var skpLoader = new SkpLoader(api);
            var videoLoader = new VideoLoader(api);
            var svfLoader = new SVFLoader(api);

            loaders[".bin"] = byteLoader;
            loaders[".glb"] = gltfLoader;
            loaders[".gltf"] = gltfLoader;

            loaders[".svf"] = svfLoader;

            loaders[".png"] = textureLoader;
            loaders[".jpg"] = textureLoader;
            loaders[".jpeg"] = textureLoader;

            loaders[".skp"] = skpLoader;

            loaders[".mp4"] = videoLoader;
            loaders[".m4v"] = videoLoader;
            loaders[".mov"] = videoLoader;
            loaders[".webm"] = videoLoader;
            loaders[".vp8"] = videoLoader;

            // GetLoader builds a compound key only for ".gz" files, and this is the only
            // compressed format registered, so any other "*.gz" resolves to null.
            loaders[".glb.gz"] = gltfLoader;
        }

        /// <summary>
        /// Return byte loader for wref
        /// </summary>
        /// <returns>byte loader</returns>
        public IByteLoader GetByteLoader(string wref)
        {
            return GetLoader<IByteLoader>(wref);
        }

        /// <summary>
        /// Return GameObject loader for wref
        /// </summary>
        /// <returns>GameObject loader</returns>
        public IGameObjectLoader GetGameObjectLoader(string wref)
        {
            return GetLoader<IGameObjectLoader>(wref);
        }

        /// <summary>
        /// Return GameObject loader for file extension
        /// </summary>
        /// <returns>GameObject loader</returns>
        public IGameObjectLoader GetGameObjectLoaderByExtension(string ext)
        {
            return GetLoaderByExtension<IGameObjectLoader>(ext);
        }

        /// <summary>
        /// Return Texture loader for wref
        /// </summary>
        /// <returns>Texture loader</returns>
        public ITextureLoader GetTextureLoader(string wref)
        {
            return GetLoader<ITextureLoader>(wref);
        }

        /// <summary>
        /// Return Video loader for wref
        /// </summary>
        /// <returns>Video loader</returns>
        public IVideoLoader GetVideoLoader(string wref)
        {
            return GetLoader<IVideoLoader>(wref);
        }

        /// <summary>
        /// Return a loader of the specified type for the specified extension (with leading ".")
        /// </summary>
        /// <typeparam name="T">Loader type</typeparam>
        /// <param name="ext">Extension</param>
        /// <returns>Loader</returns>
        private T GetLoaderByExtension<T>(string ext) where T : class
        {
            if (string.IsNullOrEmpty(ext))
            {
                return null;
            }
            object loader;
            // Lowercased here as well, so an extension passed in directly as ".GLB" still matches.
            if (loaders.TryGetValue(ext.ToLower(), out loader))
            {
                return loader as T;
            }
            return null;
        }

        /// <summary>
        /// Return a loader of the specified type for the specified wref
        /// </summary>
        /// <typeparam name="T">Loader type</typeparam>
        /// <param name="wref">File to load</param>
        /// <returns>Loader</returns>
        private T GetLoader<T>(string wref) where T : class
        {
            if (string.IsNullOrEmpty(wref))
            {
                return null;
            }
            wref = wref.ToLower(); // ignore .NET and registry case-sensitivity

            // file = path/file[wrefExt][.gz]
            var ext = Path.GetExtension(wref);
            // Path.GetExtension returns only the last part, so "model.glb.gz" yields ".gz" and the
            // inner extension has to be recovered by hand.
            if (ext == ".gz") // file is gzip compressed
            {
                // n is the index just before the dot of ".gz". Example: "dir/model.glb.gz" has
                // length 16, so n = 12. The search runs back from index 12, finds the dot at 9,
                // and ext becomes ".glb.gz".
                var n = wref.Length - ext.Length - 1;
                var n0 = wref.LastIndexOf(".", n, n);
                // No inner extension, as in "archive.gz": there is nothing to dispatch on.
                if (n0 < 0)
                {
                    return null;
                }
                ext = wref.Substring(n0);
            }
            // ext = [wrefExt][.gz] with extension example ".glb.gz"
            return GetLoaderByExtension<T>(ext);
        }
    }
}
