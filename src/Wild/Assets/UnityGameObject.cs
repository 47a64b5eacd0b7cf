/*
 * Holds a mock game object tree and turns it into real engine GameObjects. Each mock keeps a
 * component list that starts with its Transform, and children are reached by enumerating that
 * Transform. One Instantiate path copies the local transform, adds a renderer and filter for the
 * mock mesh, and recurses into children. The other path runs two passes over the tree. Create
 * builds the engine objects and records each mock in refMap, then Construct reads refMap so
 * components can fill in references to anything already created.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MeshRenderer = UnityEngine.MeshRenderer;
using MeshFilter = UnityEngine.MeshFilter;
using Wild.Mock.Unity;
using Object = Wild.Mock.Unity.Object;
using Component = Wild.Mock.Unity.Component;

namespace Wild.Assets
{
public class UnityGameObject : Object
{
	public class EngineParams
	{
		internal readonly string wref;
		public readonly IGameObjectMockRegistry materialRegistry;
		readonly MaterialMap materialMap;

		public EngineParams(string wref, MaterialMap materialMap, IGameObjectMockRegistry materialRegistry)
		{
			this.wref = wref;
			this.materialRegistry = materialRegistry;
			this.materialMap = materialMap;
		}
	}

	public UnityMesh mockMesh = null;

	public override string name { get; set; }

	readonly List<Component> components = new List<Component>();

	/// <summary>
	/// The Transform is added first, so a new object starts with it in components.
	/// </summary>
	public UnityGameObject(string name = "")
	{
		this.name = name;
		this.transform = new Transform(this);
		components.Add(transform);
	}

	public Transform transform { get; private set; }

	public event Action<GameObject> OnInstance;

	public GameObject Instantiate(bool active, bool readOnly, EngineParams p)
	{
		var go = new GameObject(this.name);
        go.SetActive(active);
        go.transform.localPosition = transform.localPosition;
        go.transform.localRotation = transform.localRotation;
        go.transform.localScale = transform.localScale;
        AddMeshes(go, readOnly, p);
		// Children are instantiated active whatever their own state. SetParent with false keeps
		// the local values copied into them.
		foreach (var t in transform) {
			var child = t.gameObject.Instantiate(true, readOnly, p);  // no concept of inactive child
			child.transform.SetParent(go.transform, false);
		}

		if (OnInstance != null) {
            OnInstance(go);
        }

		return go;
	}

	void AddMeshes(GameObject parent, bool readOnly, EngineParams p)
	{
		// 'parent' gameobject stays top-most ('.//')
		if(mockMesh == null) {
			return;
		}
		// This is read before EngineMesh, which can null out colors when it releases mock data.
		bool hasColors = mockMesh.colors != null;
		var m = mockMesh.EngineMesh(readOnly, readOnly);
		if(m == null) {
			return;
		}

		var mrend = parent.AddComponent<MeshRenderer>();
		// Only the first material id is used, and -1 is passed when the mesh has none. A null
		// engine mesh returns early, so the object gets no renderer.
		int matId = -1;
		if (mockMesh.materialIds != null && mockMesh.materialIds.Count > 0) {
			matId = mockMesh.materialIds[0];
		}

		mrend.sharedMaterial = p.materialRegistry.GetMaterial(matId, hasColors);

		var mfilt = parent.AddComponent<MeshFilter>();
		mfilt.sharedMesh = m;
	}

	public T AddComponent<T>() where T : Component, new()
	{
		var comp = new T();
		AddComponent(comp);
		return comp;
	}

	public T GetComponent<T>() where T : Component
	{
		foreach (var c in components) {
			// Returns the first match in insertion order, counting subclasses of T, so a Transform
			// query finds the one added by the constructor.
			if (typeof(T).IsAssignableFrom(c.GetType())) {
				return c as T;
			}
		}
		return null;
	}

	internal void AddComponent(Component c)
	{
		components.Add(c);
		c.gameObject = this;
	}

	internal void RemoveComponent(Component c)
	{
		c.gameObject = null;
		components.Remove(c);
	}

	public void Destroy()
	{
		if(mockMesh != null) {
			mockMesh.Destroy();
		}
		// Only mesh data is released here, then each child is destroyed recursively; components
		// stay attached.
		foreach (var transform in transform) {
			transform.gameObject.Destroy();
		}
	}

	public static implicit operator bool(UnityGameObject obj)
	{
		return obj != null;
	}

	GameObject Create(Dictionary<Object, UnityEngine.Object> refMap)
	{
		var go = new GameObject(name);
		refMap[this] = go;
		foreach (var c in components) {
			c.Create(go, refMap);
		}

		// Transform is special, handle children specially, MockEngine.Construct and UGO.Construct
		foreach (var transform in transform) {
			// instantiate children
			var child = transform.gameObject.Create(refMap);
			child.transform.SetParent(go.transform, false);  // do not change position of child
		}

		return go;
	}

	void Construct(IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap)
	{
		var go = (GameObject) refMap[this];
		foreach (var c in components) {
			// The cast assumes each component's Create stored its engine counterpart under that
			// component, as Transform.Create does.
			var component = (UnityEngine.Component) refMap[c];
			c.Construct(component, mockRegistry, refMap);
		}

		// Transform is special, handle children specially, Create and Construct
		foreach (var transform in transform) {
			// instantiate children
			transform.gameObject.Construct(mockRegistry, refMap);
		}
	}

	public GameObject Instantiate(IMockRegistry mockAssetRegistry, Dictionary<Object, UnityEngine.Object> refMap)
	{
		// Create finishes for the whole tree before Construct starts, so any object in the tree
		// can be resolved through refMap.
		var go = Create(refMap);
		Construct(mockAssetRegistry, refMap);
		return go;
	}

	public GameObject Instantiate(IMockRegistry mockAssetRegistry)
	{
		return Instantiate(mockAssetRegistry, new Dictionary<Object, UnityEngine.Object>());
	}
}

}
