/*
 * Base for mock components, which become engine components in two phases. Create adds the engine
 * component and records mock-to-engine pairs in refMap. Construct then fills in values, using the
 * registry and that map. The name and GetComponent calls go through the owning mock object.
 */
using System.Collections.Generic;

namespace Wild.Mock.Unity
{
	public abstract class Component : Wild.Mock.Unity.Object
	{
		public Wild.Assets.UnityGameObject gameObject { get; internal set; }
		public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
		internal override void DestroyObject()
		{
			// Destroying a component detaches it from its owning mock object.
			gameObject.RemoveComponent(this);
		}
		public T GetComponent<T>() where T : Component
		{
			return gameObject.GetComponent<T>();
		}
		public abstract UnityEngine.Component Create(UnityEngine.GameObject unityObj, Dictionary<Object, UnityEngine.Object> refMap);
		protected T Create<T>(UnityEngine.GameObject unityObj,  Dictionary<Object, UnityEngine.Object> refMap) where T : UnityEngine.Component
		{
			T unityComponent = unityObj.AddComponent<T>();
			// Recording the pair lets a later Construct resolve references between mock objects. A
			// repeated Create for the same mock overwrites its entry.
			refMap[this] = unityComponent;
			return unityComponent;
		}
		public abstract void Construct(UnityEngine.Component unityComponent, IMockRegistry mockRegistry, Dictionary<Object, UnityEngine.Object> refMap);
	}
}
