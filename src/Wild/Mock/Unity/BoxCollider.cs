/*
 * Mock box collider. Create adds an engine BoxCollider and registers it in refMap; Construct later
 * copies the center and size into it.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace Wild.Mock.Unity
{
	public class BoxCollider : Component
	{

		public Vector3 center;
		public Vector3 size;

		/// <summary>
		/// Extents are half the size. Example: setting extents to (1,2,3) stores a size of (2,4,6).
		/// </summary>
		public Vector3 extents
		{
			get { return 0.5F * this.size; }
			set { this.size = 2.0F * value; }
		}

		public override void Construct(UnityEngine.Component component, IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap)
		{
			var unityBoxCollider = (UnityEngine.BoxCollider)component;
			unityBoxCollider.center = this.center;
			unityBoxCollider.size = this.size;
		}

		public override UnityEngine.Component Create(UnityEngine.GameObject unityObj, Dictionary<Object, UnityEngine.Object> refMap)
		{
			return Create<UnityEngine.BoxCollider>(unityObj, refMap);

		}
	}
}
