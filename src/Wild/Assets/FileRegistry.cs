/*
 * Keeps one shared, reference-counted load status per key for bytes, game objects, textures and
 * videos, and drives loading and unloading from the frame loop. Each Add*Listener call either
 * joins an existing status, adding a reference and the callback, or picks a loader, stores a new
 * status and starts the load. The matching Remove*Listener drops one reference and, at zero,
 * cancels the status and queues it. Update steps busy listeners, throttles and incrementals each
 * frame, and LateUpdate releases queued statuses that stay unreferenced, have used up their
 * lifetime and are finished.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Port;

namespace Wild.Assets
{

    public class FileRegistry : IExtension
    {
        /// <summary>
        /// Key under which Initialize registers this instance with the Api.
        /// </summary>
        public const string ExtensionKey = "Wild.Assets.FileRegistry";

        /// <summary>
        /// All live statuses by key. Bytes, game objects and videos are keyed by a wref or a form
        /// of it, while textures use wref plus '/' plus TextureParams.ToKey(), so one file loaded
        /// with two parameter sets gives two entries. A key holds one status type only; asking for
        /// another type under a used key throws.
        /// </summary>
        readonly Dictionary<string, Status> status = new Dictionary<string, Status>();
        /// <summary>
        /// Work items stepped from Update; an item stays in the list until its Increment returns
        /// false.
        /// </summary>
        readonly List<IIncremental> incrementals = new List<IIncremental>();
        /// <summary>
        /// Statuses whose refCount reached zero, waiting for LateUpdate. Each entry keeps the
        /// dictionary key beside the status so the right entry can be removed.
        /// </summary>
        readonly List<(string wref, Status status)> unloadList = new List<(string wref, Status status)>();

        internal readonly Throttle.Textures throttleTextures = new Throttle.Textures();
        readonly Throttle.Incrementals throttleIncrementals = new Throttle.Incrementals();

        Api api;
        LoaderRegistry loaders;
        /// <summary>
        /// Static, so one counter is shared by every registry; Update adds one per call.
        /// </summary>
        public static int frame;
        public static uint gpuTextureMemoryEstimate, gpuMeshMemoryEstimate;

        /// <summary>
        /// Sum of the two static estimates as uint, which wraps rather than throws past
        /// uint.MaxValue in the default unchecked context.
        /// </summary>
        public static uint gpuMemoryEstimate => gpuMeshMemoryEstimate + gpuTextureMemoryEstimate;

        /// <summary>
        /// Must run before Update or any Add*Listener call, because api and loaders stay null until
        /// here; the LoaderRegistry it builds picks a loader per wref.
        /// </summary>
        public void Initialize(Port.Api api)
        {
            this.api = api;
            this.loaders = new LoaderRegistry(api);
            api.SetExtension(ExtensionKey, this);
        }

        public int AssetCount => status.Count;
        public int UnloadsPending => unloadList.Count;
        public IReadOnlyCollection<Status> Assets => status.Values;

        public delegate void BusyListener();
        /// <summary>
        /// One-shot listeners: Update calls them all once nothing is streaming and then clears the
        /// whole event.
        /// </summary>
        event BusyListener busyListener;

        public interface IIncremental
        {
            bool Increment(Port.Api api);
        }

        /// <summary>
        /// Busy while any status reports streaming; for a plain Status that means its state is
        /// still Busy, so one status that never finishes keeps the registry busy and busy listeners
        /// never fire.
        /// </summary>
        public bool IsBusy()
        {
            foreach (var kv in status)
            {
                if (kv.Value.streaming)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Null listeners are ignored.
        /// </summary>
        public void AddBusyListener(BusyListener l)
        {
            if (l != null)
            {
                busyListener += l;
            }
        }

        public void RemoveBusyListener(BusyListener l)
        {
            if (busyListener != null)
            {
                busyListener -= l;
            }
        }

        /// <summary>
        /// Must run once per frame. Busy listeners fire first, then frame advances and both
        /// throttles step before the incrementals run. When an incremental returns false it is
        /// removed and the method returns at once, so at most one item is dropped per frame and the
        /// items after it are not stepped until the next frame.
        /// </summary>
        public void Update()
        {
            // Check for Busy listeners
            if (busyListener != null && !IsBusy())
            {
                busyListener.Invoke();
                // Reset after Invoke, so a listener that subscribes again from inside its own
                // callback is dropped as well.
                busyListener = null;
            }

            frame++;

            if (Tracker.Textures > 0)
            {
                Tracker.Textures = 0;
            }

            throttleTextures.Increment(api);
            throttleIncrementals.Increment(api);
            if (incrementals.Count < 1)
            {
                return;
            }

            for (int i = 0; i < incrementals.Count; i++)
            {
                if (!incrementals[i].Increment(api))
                {
                    incrementals.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Walks the unload queue. An entry whose status was referenced again is only taken off the
        /// queue and stays registered. An unreferenced status first counts lifetime down by one per
        /// pass, then waits until finished, and only then is removed from the dictionary and
        /// released. Example: lifetime 2 on a finished status gives two waiting passes and release
        /// on the third LateUpdate.
        /// </summary>
        public void LateUpdate()
        {
            for (int i = 0; i < unloadList.Count;)
            {
                var kv = unloadList[i];
                var wref = kv.wref;
                var asset = kv.status;
                if (asset.refCount == 0)
                {
                    if (asset.lifetime > 0)
                    {
                        asset.lifetime--;
                        ++i;
                        continue;
                    }

                    if (!asset.finished)
                    {
                        ++i;
                        continue;
                    }

                    status.Remove(wref);
                    asset.Release();
                }

                // Swap-removal: the last entry replaces the handled one and i is not advanced, so
                // the moved entry is checked in this same pass; queue order is not kept.
                var last = unloadList.Count - 1;
                if (i < last)
                {
                    unloadList[i] = unloadList[last];
                }
                unloadList.RemoveAt(last);
            }
        }

        internal ITextureLoader GetTextureLoader(string wref)
        {
            return loaders.GetTextureLoader(wref);
        }

        public void AddIncremental(IIncremental inc)
        {
            if (inc != null)
            {
                incrementals.Add(inc);
            }
        }

        #region ByteRef methods

        /// <summary>
        /// An empty wref returns InvalidListener. local records whether wref names an existing file
        /// on disk. An existing entry must be a ByteStatus and gains a reference plus the callback,
        /// which ByteStatus.AddListener calls at once with the current state. Otherwise a byte
        /// loader is looked up; with none the call logs and returns InvalidListener without storing
        /// anything. A new status starts with one reference and is stored under wref before LoadOn
        /// starts the load.
        /// </summary>
        public ByteStatus.ListenerHandle AddByteListener(string wref, ByteStatus.Callback cb)
        {
            if (string.IsNullOrEmpty(wref))
            {
                return ByteStatus.InvalidListener;
            }
            var local = File.Exists(wref);
            if (status.TryGetValue(wref, out var existing))
            {
                if (!(existing is ByteStatus byteAsset))
                {
                    throw new Exception("Assets.FileRegistry multiple types loaded from " + wref);
                }
                byteAsset.refCount++;
                byteAsset.AddListener(cb);
                return new ByteStatus.ListenerHandle(wref, cb);
            }
            var loader = this.loaders.GetByteLoader(wref);
            if (loader == null)
            {
                UnityEngine.Debug.Log("FileRegistry.AddByteListener() can't load " + wref);
                return ByteStatus.InvalidListener;
            }

            var a = new ByteStatus(wref, local);
            a.refCount++;
            a.AddListener(cb);
            status[wref] = a;
            loader.LoadOn(a);
            return new ByteStatus.ListenerHandle(wref, cb);
        }

        /// <summary>
        /// Undoes one AddByteListener through the handle it returned. Invalid handles, unknown keys
        /// and non-byte entries are logged and ignored. At refCount zero the status is asked to
        /// cancel and queued; it stays in the dictionary until LateUpdate releases it, so an
        /// AddByteListener in between reuses it. A refCount already at zero is logged instead of
        /// going negative.
        /// </summary>
        public void RemoveByteListener(ByteStatus.ListenerHandle listenerHandle)
        {
            if (!listenerHandle)
            {
                UnityEngine.Debug.LogError("RemoveByteListener : invalid handle");
                return;
            }
            string wref = listenerHandle.wref;
            var cb = listenerHandle.callback;
            if (!status.TryGetValue(wref, out var asset))
            {
                UnityEngine.Debug.LogError("RemoveByteListener : asset '" + wref + "' not found");
                return;
            }
            var byteAsset = asset as ByteStatus;
            if (byteAsset == null)
            {
                UnityEngine.Debug.LogError("RemoveByteListener : asset '" + wref + "' is not bytes");
                return;
            }
            byteAsset.RemoveListener(cb);
            if (byteAsset.refCount > 0)
            {
                byteAsset.refCount--;
                if (byteAsset.refCount == 0)
                {
                    byteAsset.Cancel();
                    unloadList.Add((wref, byteAsset));
                }
            }
            else
            {
                UnityEngine.Debug.LogError("RemoveByteListener : asset '" + wref + "' refcount is " + byteAsset.refCount);
            }
        }
        #endregion

        #region GameObject methods

        /// <summary>
        /// Join-or-load keyed by file.wref, except for a Ref named "itga", whose key is built from
        /// its wkey, wref and wfmt metadata: wkey "k1", wref "tree" and wfmt "glb" give
        /// "k1/tree.glb". The loader is chosen by that key; with none the call returns
        /// InvalidListener without logging. Only a new status calls api.StartProgress() and gets
        /// the shared incremental throttle.
        /// </summary>
        public GameObjectStatus.ListenerHandle AddGameObjectListener(Ref file, Ref layerFile, string name, GameObjectStatus.Callback cb)
        {
            if (file == null || string.IsNullOrEmpty(file.wref))
            {
                return GameObjectStatus.InvalidListener;
            }

            string wref;
            if (file.name == "itga")
            {
                wref = string.Format("{0}/{1}.{2}", file.metadata.Get("wkey"), file.metadata.Get("wref"), file.metadata.Get("wfmt"));
            }
            else
            {
                wref = file.wref;
            }

            if (status.TryGetValue(wref, out var existing))
            {
                if (!(existing is GameObjectStatus goRefCount))
                {
                    throw new Exception("Assets.FileRegistry multiple types loaded from " + wref);
                }

                goRefCount.refCount++;
                goRefCount.AddListener(cb);
                return new GameObjectStatus.ListenerHandle(wref, cb);
            }

            var loader = this.loaders.GetGameObjectLoader(wref);
            if (loader == null)
            {
                return GameObjectStatus.InvalidListener;
            }
            var go = new GameObjectStatus(file, layerFile, name, throttleIncrementals, this.api.StartProgress());
            go.refCount++;
            go.AddListener(cb);
            status[wref] = go;
            loader.LoadOn(go);
            return new GameObjectStatus.ListenerHandle(wref, cb);
        }

        /// <summary>
        /// Loads a file from disk; a missing path returns InvalidListener. With annotate the key
        /// gets "/+" appended, so "models/tree.glb" is stored as "models/tree.glb/+", and an
        /// annotated and a plain load of the same file are separate entries. The loader is still
        /// picked by the bare filename, and the status is named after the file name alone.
        /// </summary>
        public GameObjectStatus.ListenerHandle AddGameObjectListener(string filename, bool annotate, GameObjectStatus.Callback cb)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return GameObjectStatus.InvalidListener;
            }

            if (!File.Exists(filename))
            {
                return GameObjectStatus.InvalidListener;
            }

            var wref = filename + (annotate ? "/+" : "");

            if (status.TryGetValue(wref, out var existing))
            {
                if (!(existing is GameObjectStatus existingGo))
                {
                    throw new Exception("Assets.FileRegistry multiple types loaded from " + wref);
                }

                existingGo.refCount++;
                existingGo.AddListener(cb);
                return new GameObjectStatus.ListenerHandle(wref, cb);
            }

            var loader = this.loaders.GetGameObjectLoader(filename);
            if (loader == null)
            {
                return GameObjectStatus.InvalidListener;
            }

            var name = Path.GetFileName(filename);
            var go = new GameObjectStatus(filename, name, true, throttleIncrementals, this.api.StartProgress(), annotate);
            go.refCount++;
            go.AddListener(cb);
            status[wref] = go;
            loader.LoadOn(go);
            return new GameObjectStatus.ListenerHandle(wref, cb);
        }

        /// <summary>
        /// Same rules as RemoveByteListener; the handle's wref is the registry key, including any
        /// "/+" suffix.
        /// </summary>
        public void RemoveGameObjectListener(GameObjectStatus.ListenerHandle listenerHandle)
        {
            if (!listenerHandle)
            {
                UnityEngine.Debug.LogError("RemoveGameObjectListener : invalid handle");
                return;
            }
            string wref = listenerHandle.wref;
            var cb = listenerHandle.callback;
            if (!status.TryGetValue(wref, out var asset))
            {
                UnityEngine.Debug.LogError("RemoveGameObjectListener : asset '" + wref + "' not found");
                return;
            }
            var go = asset as GameObjectStatus;
            if (go == null)
            {
                UnityEngine.Debug.LogError("RemoveGameObjectListener : asset '" + wref + "' is not gameobject");
                return;
            }
            go.RemoveListener(cb);
            if (go.refCount > 0)
            {
                go.refCount--;
                if (go.refCount == 0)
                {
                    go.Cancel();
                    unloadList.Add((wref, go));
                }
            }
            else
            {
                UnityEngine.Debug.LogError("RemoveGameObjectListener : asset '" + wref + "' refcount is " + go.refCount);
            }
        }
        #endregion

        #region Texture methods

        /// <summary>
        /// Looks up without adding a reference. Returns null when no entry exists for this exact
        /// wref and parameter set, or when the entry is not a texture.
        /// </summary>
        internal TextureStatus GetTextureStatus(string wref, TextureParams p = new TextureParams())
        {
            string key = wref + "/" + p.ToKey();
            status.TryGetValue(key, out var asset);
            return asset as TextureStatus;
        }

        /// <summary>
        /// Join-or-load keyed by TextureKey(wref, p). The returned handle carries that full key,
        /// which RemoveTextureListener and FindTexture look up. New statuses come from
        /// NewTextureStatus, so a p with lod set may produce a TextureStatusLod, and p is passed on
        /// to LoadOn.
        /// </summary>
        public TextureStatus.ListenerHandle AddTextureListener(string wref, TextureStatus.Callback cb,
            TextureParams p = new TextureParams())
        {
            if (string.IsNullOrEmpty(wref))
            {
                return TextureStatus.InvalidListener;
            }
            var local = File.Exists(wref);
            var key = wref + "/" + p.ToKey();
            if (status.TryGetValue(key, out var existing))
            {
                if (!(existing is TextureStatus textureStatus))
                {
                    throw new Exception("Assets.FileRegistry multiple types loaded from " + key);
                }
                textureStatus.refCount++;
                textureStatus.AddListener(cb);
                return new TextureStatus.ListenerHandle(key, cb);
            }

            var loader = this.loaders.GetTextureLoader(wref);
            if (loader == null)
            {
                UnityEngine.Debug.Log("FileRegistry.AddTextureListener() can't load " + key);
                return TextureStatus.InvalidListener;
            }
            var texStatus = NewTextureStatus(key, wref, local, p);
            texStatus.refCount++;
            texStatus.AddListener(cb);
            status[key] = texStatus;
            loader.LoadOn(texStatus, p);
            return new TextureStatus.ListenerHandle(key, cb);
        }

        /// <summary>
        /// Example: wref "img/a.png" with linear and mipmap set, wrapU Clamp, Bilinear filter and
        /// no bounds gives "img/a.png/lin;mip;ClampU;fbl".
        /// </summary>
        public static string TextureKey(string wref, TextureParams p)
        {
            return wref + "/" + p.ToKey();
        }

        /// <summary>
        /// Builds a texture from bytes already in memory: no loader is looked up, and a TextureWork
        /// runs through the Api at large-texture priority instead. Null or empty data, or an empty
        /// wref, returns InvalidListener. wref serves only as the key; the status gets a null wref
        /// and is marked local. If an entry already exists under the key, it is reused and the
        /// passed data is not used.
        /// </summary>
        public TextureStatus.ListenerHandle AddTextureListener(string wref, byte[] data, TextureStatus.Callback cb,
            TextureParams p = new TextureParams())
        {
            if (data == null || data.Length < 1)
            {
                return TextureStatus.InvalidListener;
            }

            if (string.IsNullOrEmpty(wref))
            {
                return TextureStatus.InvalidListener;
            }

            var key = TextureKey(wref, p);
            if (status.TryGetValue(key, out var existing))
            {
                if (!(existing is TextureStatus textureStatus))
                {
                    throw new Exception("Assets.FileRegistry multiple types loaded from " + key);
                }
                textureStatus.refCount++;
                textureStatus.AddListener(cb);
                return new TextureStatus.ListenerHandle(key, cb);
            }

            var local = true;
            var texStatus = NewTextureStatus(key, null, local, p);
            texStatus.refCount++;
            texStatus.AddListener(cb);
            status[key] = texStatus;
            this.api.RunWork(
                new TextureLoader.TextureWork(this.api, texStatus, p, data, Constants.largeTexturePriority));

            return new TextureStatus.ListenerHandle(key, cb);
        }

        /// <summary>
        /// With lod set, tries a TextureStatusLod first and falls back to a plain TextureStatus
        /// when NewTextureStatusLod returns null.
        /// </summary>
        TextureStatus NewTextureStatus(string key, string wref, bool local, TextureParams p)
        {
            if (p.lod)
            {
                var asset = NewTextureStatusLod(key, wref, local, p);
                if (asset != null)
                {
                    return asset;
                }
            }
            return new TextureStatus(key, wref, local);
        }

        /// <summary>
        /// Returns null when either bound is below 1, reporting it at debug level, or when bounds.x
        /// * bounds.y is under 4096: 64x64 = 4096 qualifies, while 32x64 = 2048 does not. Otherwise
        /// the parameters go to TextureStatusLod together with the bounds' ScaleTo(16) result.
        /// </summary>
        TextureStatus NewTextureStatusLod(string key, string wref, bool local, TextureParams p)
        {
            if (p.bounds.x < 1 || p.bounds.y < 1)
            {
                this.api.Report(new Port.Report("NewTextureStatusLod missing bounds for " + wref, Port.Report.Level.Debug));
                return null;
            }
            var minSize = p.bounds.x * p.bounds.y;
            if (minSize < 4096L) // too small to use lod
            {
                return null;
            }
            var originalBounds = p.bounds;
            return new TextureStatusLod(key, wref, local, p, originalBounds.ScaleTo(16));
        }

        /// <summary>
        /// Takes its parameters from the mock texture rather than from the caller, and always
        /// creates a plain TextureStatus even if those parameters set lod. As in the byte overload,
        /// no loader is used: the work runs through the Api with the given resample settings, and
        /// the status has a null wref.
        /// </summary>
        public TextureStatus.ListenerHandle AddTextureListener(string wref, Wild.Mock.Unity.Texture mockTex, 
            ResampleParams resampleParams, TextureStatus.Callback cb)
        {
            if (string.IsNullOrEmpty(wref))
            {
                return TextureStatus.InvalidListener;
            }
            
            TextureParams p = mockTex.GetTextureParams();

            var key = TextureKey(wref, p);
            if (status.TryGetValue(key, out var existing))
            {
                if (!(existing is TextureStatus textureStatus))
                {
                    throw new Exception("Assets.FileRegistry multiple types loaded from " + key);
                }
                textureStatus.refCount++;
                textureStatus.AddListener(cb);
                return new TextureStatus.ListenerHandle(key, cb);
            }

            var local = true;
            var texStatus = new TextureStatus(key, null, local);
            texStatus.refCount++;
            texStatus.AddListener(cb);
            status[key] = texStatus;
            this.api.RunWork(
                new TextureLoader.TextureWork(this.api, texStatus, p, mockTex, resampleParams));

            return new TextureStatus.ListenerHandle(key, cb);
        }

        /// <summary>
        /// Same rules as the other Remove methods, but the dictionary key is the handle's
        /// wrefParams, the full wref-plus-parameters key.
        /// </summary>
        public void RemoveTextureListener(TextureStatus.ListenerHandle listenerHandle)
        {
            if (!listenerHandle)
            {
                UnityEngine.Debug.LogError("RemoveTextureListener : invalid handle");
                return;
            }
            string wref = listenerHandle.wrefParams;
            var cb = listenerHandle.callback;
            if (!status.TryGetValue(wref, out var asset))
            {
                UnityEngine.Debug.LogError("RemoveTextureListener : asset '" + wref + "' not found");
                return;
            }
            var tex = asset as TextureStatus;
            if (tex == null)
            {
                UnityEngine.Debug.LogError("RemoveGameObjectListener : asset '" + wref + "' is not texture");
                return;
            }
            tex.RemoveListener(cb);
            if (tex.refCount > 0)
            {
                tex.refCount--;
                if (tex.refCount == 0)
                {
                    tex.Cancel();
                    unloadList.Add((wref, tex));
                }
            }
            else
            {
                UnityEngine.Debug.LogError("RemoveTextureListener : refcount for " + wref + " is " + tex.refCount);
            }
        }
#endregion

        #region Video methods

        /// <summary>
        /// Join-or-load keyed by file.wref. New video statuses are never local and get no progress
        /// handle, so progress listeners added to them are ignored.
        /// </summary>
        public VideoStatus.ListenerHandle AddVideoListener(Ref file, VideoStatus.Callback cb)
        {
            if (file == null || string.IsNullOrEmpty(file.wref))
            {
                return VideoStatus.InvalidListener;
            }
            var wref = file.wref;
            if (status.TryGetValue(wref, out var existing))
            {
                if (!(existing is VideoStatus videoStatus))
                {
                    throw new Exception("Assets.FileRegistry multiple types loaded from " + wref);
                }
                videoStatus.refCount++;
                videoStatus.AddListener(cb);
                return new VideoStatus.ListenerHandle(wref, cb);
            }

            var loader = this.loaders.GetVideoLoader(wref);
            if (loader == null)
            {
                return VideoStatus.InvalidListener;
            }
            const bool local = false;
            const Port.Progress progress = null;
            var videoStatus2 = new VideoStatus(wref, local, progress);
            videoStatus2.refCount++;
            videoStatus2.AddListener(cb);
            status[wref] = videoStatus2;
            loader.LoadOn(videoStatus2);
            return new VideoStatus.ListenerHandle(wref, cb);
        }

        /// <summary>
        /// Same rules as RemoveByteListener, for video entries.
        /// </summary>
        public void RemoveVideoListener(VideoStatus.ListenerHandle listenerHandle)
        {
            if (!listenerHandle)
            {
                UnityEngine.Debug.LogError("RemoveVideoListener : invalid handle");
                return;
            }
            string wref = listenerHandle.wref;
            var cb = listenerHandle.callback;
            if (!status.TryGetValue(wref, out var asset))
            {
                UnityEngine.Debug.LogError("RemoveVideoListener : asset '" + wref + "' not found");
                return;
            }
            var vid = asset as VideoStatus;
            if (vid == null)
            {
                UnityEngine.Debug.LogError("RemoveVideoListener : asset '" + wref + "' is not video");
                return;
            }
            vid.RemoveListener(cb);
            if (vid.refCount > 0)
            {
                vid.refCount--;
                if (vid.refCount == 0)
                {
                    vid.Cancel();
                    unloadList.Add((wref, vid) );
                }
            }
            else
            {
                UnityEngine.Debug.LogError("RemoveVideoListener : refcount for " + wref + " is " + vid.refCount);
            }
        }
#endregion

        #region Finders

        /// <summary>
        /// The finders use the dictionary indexer, so a handle whose entry LateUpdate has already
        /// removed throws KeyNotFoundException, and a null key throws ArgumentNullException; an
        /// entry of another type gives null.
        /// </summary>
        public GameObjectStatus FindGameObject(GameObjectStatus.ListenerHandle listenerHandle)
        {
            return status[listenerHandle.wref] as GameObjectStatus;
        }

        public TextureStatus FindTexture(TextureStatus.ListenerHandle listenerHandle)
        {
            return status[listenerHandle.wrefParams] as TextureStatus;
        }

        public VideoStatus FindVideo(VideoStatus.ListenerHandle listenerHandle)
        {
            return status[listenerHandle.wref] as VideoStatus;
        }
        #endregion
    }
}
