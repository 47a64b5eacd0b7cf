/*
 * Tracks one loaded game-object asset. It holds a mock hierarchy (UnityGameObject) that nodes are
 * parented under, a registry that turns mock meshes and materials into engine objects, and handles
 * on the textures the asset depends on. ImmediateInstantiate builds a real GameObject from the
 * mock in one of two ways. mockRegistry is a public field that callers assign, and instantiation,
 * AllTexturesLoaded and InjectVideo all read it. Listeners are called once when they subscribe and
 * again on every Notify. Release destroys the mock, disposes the registry and removes the texture
 * listeners from Wildspace.fileRegistry.
 */
using Port;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;
using Color = UnityEngine.Color;
using Wild.Assets.Throttle;
using Wild.Gltf.Unity;

namespace Wild.Assets
{
	public class GameObjectStatus : Status
	{
		/// <summary>
		/// Selects the branch in ImmediateInstantiate; Release destroys the mock object only for
		/// Legacy.
		/// </summary>
		public enum InstantiationMethod
		{
			Legacy = 0,
			Full = 1
		};

		/// <summary>
		/// Pairs a wref with the callback it was registered with. A default-constructed handle has
		/// a null wref, so it converts to false.
		/// </summary>
		public struct ListenerHandle
		{
			public ListenerHandle(string wref, Callback callback)
			{
				this.wref = wref;
				this.callback = callback;
			}

			public static implicit operator bool(ListenerHandle h)
			{
				return !string.IsNullOrEmpty(h.wref);
			}

			public void Invalidate()
			{
				// Overwrites this struct value with the invalid handle. Only the variable it is
				// called on changes; other copies of the handle stay as they were.
				this = InvalidListener;
			}

			public readonly string wref;
			public readonly Callback callback;
		};
		public static readonly ListenerHandle InvalidListener = new ListenerHandle();

		/// <summary>
		/// Gets whether the prefab has been annotated with source assets
		/// </summary>
		public bool annotated { get; protected set; }

		/// <summary>
		/// Gets the asset id of the layer in which this object resides.
		/// </summary>
		public string layerAssetid { get; private set; }

		public delegate void Callback(GameObjectStatus s);
		public delegate void InstantiateCallback(GameObject obj);

		UnityGameObject mockObject;

		Callback callbacks;

		public IGameObjectMockRegistry mockRegistry;

		readonly Incrementals incrementals;

		int rawTriangleCount = 0;
		public int RawTriangleCount { get { return rawTriangleCount; } }
		/// <summary>
		/// Interlocked.Add lets loader threads add counts at the same time without losing updates.
		/// The properties above read the fields without a lock.
		/// </summary>
		public void IncrementRawTriangleCount(int amt)
		{
			System.Threading.Interlocked.Add(ref rawTriangleCount, amt);
		}

		int rawVertexCount = 0;
		public int RawVertexCount { get { return rawVertexCount; } }
		public void IncrementRawVertexCount(int amt)
		{
			System.Threading.Interlocked.Add(ref rawVertexCount, amt);
		}

		uint gpuMemEstimate;

		/// <summary>
		/// Color to associate with object in lod ui
		/// </summary>
		public Color lodColor = Color.white;

		/// <summary>
		/// Passed to UnityGameObject.EngineParams on the Legacy instantiation path and in
		/// InstantiateIncremental.
		/// </summary>
		internal readonly MaterialMap materialMap = new MaterialMap();

		internal GameObjectStatus(string wref, string name, bool local, Incrementals inc, Progress progress, bool annotate = false)
		: base(wref, local, progress)
		{
			// A null or empty name falls back to the wref, so the mock root always has a non-empty
			// name.
			if(string.IsNullOrEmpty(name))
			{
				name = wref;
			}

			this.incrementals = inc;
			mockObject = new UnityGameObject(name);
			this.annotated = annotate;
		}

		/// <summary>
		/// Unlike the other constructor, this one does not replace an empty name. layerAssetid
		/// stays null when no layer ref is given.
		/// </summary>
		internal GameObjectStatus(Ref remoteRef, Ref layerRef, string name, Incrementals inc, Progress progress, bool annotate = false)
		: base(remoteRef, progress)
		{
			this.incrementals = inc;
			mockObject = new UnityGameObject(name);
			this.annotated = annotate;
			if (layerRef != null)
			{
				layerAssetid = layerRef.wref;
			}
		}

		internal void AddNode(Api port, ICoordinator coord, UnityGameObject mock)
		{
			// Passing false for worldPositionStays keeps the node's local transform as it is,
			// relative to the mock root.
			mock.transform.SetParent(this.mockObject.transform, false);
		}

		public void Instantiate(bool readOnly,  InstantiateCallback callback)
		{
			// The work only runs when a callback is given, and it runs at once on the caller's
			// thread.
			if(callback != null)
			{
				callback(ImmediateInstantiate(readOnly));
			}
		}

		public GameObject ImmediateInstantiate(bool readOnly)
		{
			// Legacy builds through EngineParams and honors readOnly. Full ignores readOnly and
			// goes through CreateInstance. Any other enum value throws.
			if (this.instantiationMethod == InstantiationMethod.Legacy)
			{
				UnityGameObject.EngineParams eParams = new UnityGameObject.EngineParams(wref, materialMap, mockRegistry);
				return mockObject.Instantiate(true, readOnly, eParams);
			}
			else if (this.instantiationMethod == InstantiationMethod.Full)
			{
				return CreateInstance();
			}
			throw new System.InvalidOperationException("Unsupported instantiation method");
		}

		public UnityEngine.GameObject CreateInstance()
		{
			return mockObject.Instantiate(mockRegistry);
		}

		/// <summary>
		/// Defaults to Legacy, the enum's zero value, until a caller changes it.
		/// </summary>
		public InstantiationMethod instantiationMethod;

		public void AddListener(Callback cb)
		{
			if(cb == null)
			{
				return;
			}
			// Combining delegates means the same callback added twice is called twice, and it
			// needs two removals.
			callbacks += cb;
			// The new listener is called at once with the current state, so it does not wait for
			// the next Notify.
			cb(this);
		}

		public void RemoveListener(Callback cb)
		{
			if (cb == null)
			{
				return;
			}
			callbacks -= cb;
		}

		public int ListenerCount
		{
			get
			{
				// Counts entries in the invocation list, so duplicates count once each.
				return callbacks == null ? 0 : callbacks.GetInvocationList().Length;
			}
		}

		protected override void Notify()
		{
			if (callbacks != null)
			{
				callbacks(this);
			}
		}

		List<TextureStatus.ListenerHandle> textureList = new List<TextureStatus.ListenerHandle>();
		public void AddTextureRef(TextureStatus.ListenerHandle listenerHandle)
		{
			textureList.Add(listenerHandle);
		}

		/// <summary>
		/// Disposing the registry destroys the engine meshes and materials it built. Under Full the
		/// mock object is not destroyed here.
		/// </summary>
		public override void Release()
		{
			if (this.instantiationMethod == InstantiationMethod.Legacy)
			{
				mockObject.Destroy();
			}
			if (mockRegistry != null)
			{
				mockRegistry.Dispose();
			}
			foreach (var h in textureList)
			{
				Wildspace.fileRegistry.RemoveTextureListener(h);
			}
		}

		/// <summary>
		/// Returns true only when every texture handle added through AddTextureRef has finished,
		/// whatever its state, and the registry reports its own textures complete.
		/// </summary>
		public bool AllTexturesLoaded()
		{
			if (textureList  != null)
			{
				foreach (var h in textureList)
				{
					if (!Wildspace.fileRegistry.FindTexture(h).finished)
					{
						return false;
					}
				}
			}
			return mockRegistry.Complete;
		}

		internal void SetData(UnityGameObject mockObj)
		{
			this.mockObject = mockObj;
		}

		internal UnityGameObject GetData()
		{
			return mockObject;
		}

		public VideoStatus injectedVideo { get; private set; }
		public void InjectVideo(VideoStatus videoStatus)
		{
			// Injecting the same video again is a no-op, so materials are not touched twice.
			if(injectedVideo ==  videoStatus)
			{
				return;
			}
			injectedVideo = videoStatus;
			var tex = videoStatus.texture;
			// A material already showing a main texture has it replaced by the video frame. Every
			// material gets the video as its emission map, whether or not it had a main texture.
			foreach (var mat in mockRegistry.GetMaterials())
			{
				if (mat.mainTexture)
				{
					mat.mainTexture = tex;
				}
				mat.SetTexture(PBRShaders.emissionMapParamId, tex);
			}
		}

		/// <summary>
		/// Queued work for Incrementals that instantiates the mock once and hands the result to the
		/// callback.
		/// </summary>
		private class InstantiateIncremental : IIncremental
		{
			private readonly GameObjectStatus status;
			private readonly bool readOnly;
			private InstantiateCallback callbacks;

			public InstantiateIncremental(GameObjectStatus status, bool readOnly, InstantiateCallback callback)
			{
				this.status = status;
				this.readOnly = readOnly;
				if (callback != null)
				{
					callbacks += callback;
				}
			}

			public bool Increment(Api api)
			{
				UnityGameObject.EngineParams eParams = new UnityGameObject.EngineParams(status.wref, status.materialMap, status.mockRegistry);
				callbacks?.Invoke(status.mockObject.Instantiate(true, readOnly, eParams));
				// Returning false tells Incrementals the work is done, so it leaves the queue
				// after this single call.
				return false;
			}
		}
	}
}
