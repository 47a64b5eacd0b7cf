// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour and ScriptableObject:
// a real scene hierarchy with Unity's message order (Awake, OnEnable, Start, Update, LateUpdate, OnDisable,
// OnDestroy), deferred Destroy, Instantiate (deep copy with references inside the copy remapped) and lookups.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        static int nextId;
        readonly int instanceId = System.Threading.Interlocked.Increment(ref nextId);
        internal bool destroyed;
        internal bool destroyQueued;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;
        public override int GetHashCode() => instanceId;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !IsAlive(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => IsAlive(o);
        public static bool operator ==(Object a, Object b)
        {
            var an = !IsAlive(a);
            var bn = !IsAlive(b);
            if (an && bn) return true;
            if (an || bn) return false;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            if (t > 0f) { Scene.Delay(t, () => Destroy(obj)); return; }
            if (obj.destroyQueued) return;
            obj.destroyQueued = true;
            Scene.pendingDestroy.Add(obj);
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so an asset is destroyed like any scene object.
        /// Unity refuses to destroy an asset this way unless the flag is true, and logs an error
        /// instead.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { destroyed = true; }
        /// <summary>
        /// Does nothing here. In Unity, this moves the object's root out of the loaded scene so
        /// that loading another scene does not destroy it.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Instantiate(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Instantiate(original, position, rotation, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = Instantiate(original, parent, false);
            var t = copy is GameObject g ? g.transform : copy is Component c ? c.transform : null;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return Cloner.CloneGameObject(go, parent, worldPositionStays);
            if (original is Component comp)
            {
                var clone = Cloner.CloneGameObject(comp.gameObject, parent, worldPositionStays);
                var index = comp.gameObject.components.IndexOf(comp);
                return clone.components[index];
            }
            var copy = original.Copy();
            copy.name = original.name + "(Clone)";
            return copy;
        }
        // an asset's copy for Instantiate: a new object with its own id; assets holding mutable data copy it too
        internal virtual Object Copy()
        {
            var copy = (Object)Cloner.ShallowCopy(this);
            typeof(Object).GetField("instanceId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, System.Threading.Interlocked.Increment(ref nextId));
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T));
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive) => FindObjectsOfType(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T)).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var result = new List<Object>();
            foreach (var g in Scene.gameObjects.ToArray())
            {
                if (!g || (!includeInactive && !g.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(g)) result.Add(g);
                foreach (var c in g.components)
                    if (c && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) result.Add(c);
            }
            foreach (var o in Scene.assets)
                if (o && type.IsInstanceOfType(o)) result.Add(o);
            return result.ToArray();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true, destroying;
        Transform transformValue;
        /// <summary>
        /// Any int is accepted here. Unity rejects a layer outside 0 to 31 with an error.
        /// </summary>
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }
        /// <summary>
        /// Gives back the GameObject itself here. In Unity, scene is a SceneManagement.Scene value
        /// describing the scene the object belongs to.
        /// </summary>
        public GameObject scene => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transformValue = name == null ? null : AddComponentInternal(typeof(Transform)) as Transform;
            Scene.gameObjects.Add(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => transformValue;
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && !destroyed && !destroying && (transformValue.parent == null || transformValue.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            var before = Scene.ActiveStates(this);
            activeSelfValue = value;
            Scene.ApplyActiveChanges(before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type) && transformValue != null)
            {
                if (type.IsInstanceOfType(transformValue)) return transformValue;
                // a RectTransform takes the place of the plain Transform, keeping its place in the hierarchy
                var old = transformValue;
                var rt = (Transform)Activator.CreateInstance(type, true);
                rt.gameObjectValue = this;
                rt.TakeOver(old);
                components[components.IndexOf(old)] = rt;
                transformValue = rt;
                old.destroyed = true;
                return rt;
            }
            var c = AddComponentInternal(type);
            if (activeInHierarchy) Scene.Wake(c);
            return c;
        }
        Component AddComponentInternal(Type type)
        {
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObjectValue = this;
            if (c is MonoBehaviour) Scene.FillSerializedFields(c, typeof(MonoBehaviour));
            components.Add(c);
            if (c is Transform t && transformValue == null) transformValue = t;
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public Component[] GetComponents(Type type) => components.Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive) => Scene.InChildren(this, type, includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Scene.InChildren(this, typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Scene.InChildren(this, type, includeInactive).ToArray();
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T));
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)Scene.InParents(this, typeof(T), includeInactive).FirstOrDefault();
        public Component GetComponentInParent(Type type) => Scene.InParents(this, type, false).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => Scene.InParents(this, typeof(T), includeInactive).Cast<T>().ToArray();

        /// <summary>
        /// Only compares the strings here, so an unknown tag simply gives false. Unity logs an
        /// error when the tag is not defined in the tag manager.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            var any = false;
            foreach (var c in components.ToArray())
                if (c is MonoBehaviour && c) any |= Scene.Invoke(c, methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }
        /// <summary>
        /// options is never read here, so nothing is logged when no component receives the message.
        /// With RequireReceiver, Unity logs an error in that case.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in Scene.InChildren(this, typeof(MonoBehaviour), false, self: false).ToArray()) Scene.Invoke(c, methodName, parameter);
        }

        public static GameObject Find(string name)
        {
            if (name.Contains("/"))
            {
                var parts = name.Trim('/').Split('/');
                foreach (var root in Scene.gameObjects.Where(g => g && g.activeInHierarchy && g.transform.parent == null && g.name == parts[0]))
                {
                    var t = root.transform.Find(string.Join("/", parts.Skip(1)));
                    if (parts.Length == 1) return root;
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                return null;
            }
            return Scene.gameObjects.FirstOrDefault(g => g && g.activeInHierarchy && g.name == name);
        }
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// An undefined tag simply finds nothing here. Unity throws a UnityException when the tag
        /// is not defined.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => Scene.gameObjects.FirstOrDefault(g => g && g.activeInHierarchy && g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Scene.gameObjects.Where(g => g && g.activeInHierarchy && g.tag == tag).ToArray();
        // as Unity: the hierarchy is deactivated first (OnDisable), then every object in it gets OnDestroy, parents before
        // children, and only then is any of it gone (a parent's OnDestroy still finds its children, a child's its parent)
        internal override void DestroyNow()
        {
            if (destroyed || destroying) return;
            var tree = Scene.Tree(this).ToArray();
            var active = tree.Where(g => g.activeInHierarchy).ToArray();
            foreach (var g in tree) g.destroying = true;
            foreach (var g in active)
                foreach (var c in g.components.ToArray())
                    if (c && Scene.IsAwake(c) && (!(c is Behaviour b) || b.enabled)) Scene.Invoke(c, "OnDisable", null);
            foreach (var g in tree)
                foreach (var c in g.components.ToArray())
                    if (c && Scene.awake.Remove(c)) Scene.Invoke(c, "OnDestroy", null);
            Remove();
        }
        void Remove()
        {
            foreach (Transform child in transform.Children.ToArray()) if (!child.gameObject.destroyed) child.gameObject.Remove();
            foreach (var c in components.ToArray()) Scene.DestroyComponent(c, false);
            transform.SetParentInternal(null);
            base.DestroyNow();
            Scene.gameObjects.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue?.transform;
        public override string name { get => gameObjectValue != null ? gameObjectValue.name : base.name; set { if (gameObjectValue != null) gameObjectValue.name = value; else base.name = value; } }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public Component GetComponent(string type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
        public void GetComponents<T>(List<T> results) => gameObject.GetComponents(results);
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type) => gameObject.GetComponentInChildren(type);
        public Component GetComponentInChildren(Type type, bool includeInactive) => gameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => gameObject.GetComponentsInChildren(results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => gameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type) => gameObject.GetComponentInParent(type);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public void SendMessage(string methodName) => gameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => gameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => gameObject.SendMessage(methodName, value, options);
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) => gameObject.BroadcastMessage(methodName, parameter, options);

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (this is Transform) { gameObject.DestroyNow(); return; }
            Scene.DestroyComponent(this, gameObject.activeInHierarchy);
        }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy && Scene.IsAwake(this))
                    Scene.Invoke(this, value ? "OnEnable" : "OnDisable", null);
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!isActiveAndEnabled && !(gameObject != null && gameObject.activeInHierarchy))
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Scene.StartCoroutine(this, routine);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            // A method name that does not exist leaves m null here, so the next line throws a
            // NullReferenceException. Unity instead logs an error that the coroutine couldn't be
            // started.
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var routine = (IEnumerator)m.Invoke(this, m.GetParameters().Length == 0 ? null : new[] { value });
            return StartCoroutine(routine);
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.stopped = true; }
        public void StopCoroutine(IEnumerator routine) => Scene.StopCoroutines(this, c => c.routine == routine);
        public void StopCoroutine(string methodName) => Scene.StopCoroutines(this, c => c.methodName == methodName);
        public void StopAllCoroutines() => Scene.StopCoroutines(this, c => true);

        public void Invoke(string methodName, float time) => Scene.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Scene.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Scene.invokes.RemoveAll(i => i.target == this);
        public void CancelInvoke(string methodName) => Scene.invokes.RemoveAll(i => i.target == this && i.method == methodName);
        public bool IsInvoking() => Scene.invokes.Any(i => i.target == this);
        public bool IsInvoking(string methodName) => Scene.invokes.Any(i => i.target == this && i.method == methodName);
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(string className)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(t => t != null);
            return type == null ? null : CreateInstance(type);
        }
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Scene.FillSerializedFields(so, typeof(ScriptableObject));
            Scene.assets.Add(so);
            Scene.Invoke(so, "Awake", null);
            Scene.Invoke(so, "OnEnable", null);
            return so;
        }
        internal override void DestroyNow()
        {
            if (destroyed) return;
            Scene.Invoke(this, "OnDisable", null);
            Scene.Invoke(this, "OnDestroy", null);
            Scene.assets.Remove(this);
            base.DestroyNow();
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    // Copy of a GameObject tree for Instantiate, as Unity makes it: engine components are copied whole; the
    // project's components are created anew (their field initializers run) and get their serialized fields
    // copied (lists, arrays and [Serializable] classes deep, UnityEvents with their persistent listeners only); references to objects inside
    // the tree point inside the copy.
    static class Cloner
    {
        static readonly MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly Assembly engine = typeof(Object).Assembly;
        static readonly object Skip = new object();
        internal static object ShallowCopy(object o) => memberwiseClone.Invoke(o, null);

        internal static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component src, Component dst)>();
            var clone = CopyTree(original, map, pairs);
            foreach (var (src, dst) in pairs)
                if (dst.GetType().Assembly == engine) Remap(dst, map);
                else CopyProjectFields(src, dst, map);
            clone.name = original.name + "(Clone)";
            clone.transform.SetParent(parent, worldPositionStays);
            var before = new Dictionary<GameObject, bool>();
            foreach (var g in Scene.Tree(clone)) before[g] = false;
            Scene.ApplyActiveChanges(before);
            return clone;
        }

        static GameObject CopyTree(GameObject src, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var dst = (GameObject)Activator.CreateInstance(typeof(GameObject), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { null, Array.Empty<Type>() }, null);
            Scene.gameObjects.Remove(dst);
            typeof(GameObject).GetField("activeSelfValue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dst, src.activeSelf);
            dst.name = src.name;
            dst.layer = src.layer;
            dst.tag = src.tag;
            map[src] = dst;
            foreach (var c in src.components)
            {
                Component cc;
                if (c.GetType().Assembly == engine)
                {
                    cc = (Component)ShallowCopy(c);
                    typeof(Object).GetField("instanceId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(cc, System.Threading.Interlocked.Increment(ref Scene.cloneIds) + 1000000000);
                }
                else
                {
                    cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    // the engine's own state of the component (enabled, …)
                    for (var t = c.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                        if (t.Assembly == engine)
                            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                                f.SetValue(cc, f.GetValue(c));
                }
                cc.gameObjectValue = dst;
                dst.components.Add(cc);
                map[c] = cc;
                pairs.Add((c, cc));
                if (cc is Transform t2)
                {
                    typeof(GameObject).GetField("transformValue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(dst, t2);
                    t2.ResetChildren();
                }
            }
            Scene.gameObjects.Add(dst);
            foreach (var child in src.transform.Children)
            {
                var cg = CopyTree(child.gameObject, map, pairs);
                cg.transform.SetParentInternal(dst.transform);
            }
            return dst;
        }

        static bool Serialized(FieldInfo f) =>
            !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true));

        static void CopyProjectFields(object src, object dst, Dictionary<object, object> map, int depth = 0)
        {
            for (var t = src.GetType(); t != null && t.Assembly != engine; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!Serialized(f)) continue;
                    var v = CopyValue(f.GetValue(src), map, depth);
                    if (v != Skip) f.SetValue(dst, v);
                }
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || type.IsValueType || v is string) return v;
            // A class or collection value reached at depth 8 is not copied here, and a field
            // holding it keeps whatever the new object's constructor set. Unity's serializer nests
            // deeper, to ten levels, before it stops.
            if (depth > 7) return Skip;
            if (v is Array arr && arr.Rank == 1)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (var i = 0; i < arr.Length; i++) { var e = CopyValue(arr.GetValue(i), map, depth + 1); copy.SetValue(e == Skip ? null : e, i); }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) { var e = CopyValue(item, map, depth + 1); copy.Add(e == Skip ? null : e); }
                return copy;
            }
            if (!type.IsSerializable || typeof(Delegate).IsAssignableFrom(type)) return Skip;
            if (v is UnityEngine.Events.UnityEventBase ev) return ev.Copy(map);
            if (type.Assembly == engine) return ShallowCopy(v);
            var obj = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            if (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                obj = Activator.CreateInstance(type, true);
            CopyProjectFields(v, obj, map, depth + 1);
            return obj;
        }

        static void Remap(Component c, Dictionary<object, object> map)
        {
            for (var type = c.GetType(); type != null && type != typeof(Component); type = type.BaseType)
            {
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.FieldType.IsValueType || f.Name == "parentValue" || f.Name == "children") continue;
                    var v = f.GetValue(c);
                    if (v == null) continue;
                    if (map.TryGetValue(v, out var mapped)) f.SetValue(c, mapped);
                    else if (v is UnityEngine.Events.UnityEventBase ev) f.SetValue(c, ev.Copy(map)); // runtime listeners stay behind
                    else if (v is IList list && !(v is Array) && v.GetType().IsGenericType)
                    {
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var item in list) copy.Add(item != null && map.TryGetValue(item, out var m) ? m : item);
                        f.SetValue(c, copy);
                    }
                    else if (v is IDictionary dict && v.GetType().IsGenericType) // a dictionary of its own (a browser's registered functions)
                    {
                        var copy = (IDictionary)Activator.CreateInstance(v.GetType());
                        foreach (DictionaryEntry e in dict) copy[e.Key] = e.Value != null && map.TryGetValue(e.Value, out var m) ? m : e.Value;
                        f.SetValue(c, copy);
                    }
                    else if (v is Array arr && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var copy = (Array)arr.Clone();
                        for (var i = 0; i < copy.Length; i++)
                        {
                            var item = copy.GetValue(i);
                            if (item != null && map.TryGetValue(item, out var m)) copy.SetValue(m, i);
                        }
                        f.SetValue(c, copy);
                    }
                    else if (v is Array values && values.Rank == 1 && f.FieldType.GetElementType().IsValueType) f.SetValue(c, values.Clone()); // its own state (a renderer's instanced slots)
                }
            }
        }
    }
}
