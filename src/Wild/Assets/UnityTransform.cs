/*
 * Mock transform that holds local position, rotation and scale plus a list of direct children,
 * which enumerating it walks. SetParent keeps both sides of the parent link in step. Create copies
 * the local values onto the transform the engine GameObject already has.
 */
using System.Collections.Generic;
using UnityEngine;
using OMock = Wild.Mock.Unity.Object;
using Component = Wild.Mock.Unity.Component;

namespace Wild.Assets
{

public class Transform : Component, IEnumerable<Transform>
{
	public Vector3 localPosition = Vector3.zero;
	public Quaternion localRotation = Quaternion.identity;
	public Vector3 localScale = Vector3.one;

	internal Transform(UnityGameObject go)
	{
		this.gameObject = go;
	}

	public int childCount
	{
		get { return children.Count; }
	}

	public IEnumerator<Transform> GetEnumerator()
	{
		return children.GetEnumerator();
	}

	readonly List<Transform> children = new List<Transform>();

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	public Transform parent { get; private set; }

	/// <summary>
	/// Only the local-space form is supported, and passing true throws. Reparenting to the current
	/// parent returns early, so the child is never listed twice.
	/// </summary>
	public void SetParent(Transform t, bool worldPositionStays = true)
	{
		if (worldPositionStays) {
			throw new System.NotImplementedException("Mock Transform does not support 'worldPositionStays'");
		}

		if (parent != null) {
			if (parent == t) {
				return;
			}
			parent.children.Remove(this);
		}
		if (t != null) {
			t.children.Add(this);
			parent = t;
		} else {
			parent = null;
		}
	}

	// Create the corresponding Unity Object, without filling in any references
	public override UnityEngine.Component Create(GameObject unityObj, Dictionary<OMock, UnityEngine.Object> refMap)
	{
		var t = unityObj.transform;

		t.localPosition = localPosition;
		t.localRotation = localRotation;
		t.localScale = localScale;
		// Recording the engine transform under this mock lets the owning object's Construct pass
		// find it.
		refMap[this] = unityObj.transform;

		return unityObj.transform;  // Transform component already exists on the engine gameobject
	}


	public override void Construct(UnityEngine.Component unityComponent, Wild.Mock.Unity.IMockRegistry mockRegistry,
		Dictionary<OMock, UnityEngine.Object> refMap)
	{
		// No references for transform...
	}
}

}  // namespace Wild.Assets
