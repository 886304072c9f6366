// Stand-in for the Unity engine's core (no rendering): objects with Unity's null for destroyed ones, the
// GameObject/Transform hierarchy with components, the message loop (Awake, OnEnable, Start, FixedUpdate,
// Update, LateUpdate, OnDisable, OnDestroy), coroutines, Time, Debug, Resources and scenes.
// EngineLoop is the stand-in's own driver: the host program and the tests step frames with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine
{
    public enum HideFlags { DontSave = 52 }
    public enum Space { Self = 1 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }
    public enum LogType { Error = 0, Warning = 2, Log = 3, Exception = 4 }

    public class Object
    {
        static int _nextId;
        // Every live object, for Resources.FindObjectsOfTypeAll and FindObjectsByType.
        internal static readonly HashSet<Object> Live = new HashSet<Object>();
        [NonSerialized] int _id;
        [NonSerialized] internal bool _destroyed;
        [NonSerialized] string _name = "";

        public Object() { _id = ++_nextId; Live.Add(this); }

        public string name
        {
            get { return this is Component c && c._go != null ? c._go.name : _name; }
            set { if (this is Component c && c._go != null) c._go.name = value; else _name = value ?? ""; }
        }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return _id; }
        public override int GetHashCode() { return _id; }
        public override bool Equals(object other) { return other is Object o ? this == o : other == null && _destroyed; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        static bool Alive(Object o) { return (object)o != null && !o._destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            if ((object)a == null || (object)b == null) return !Alive(a) && !Alive(b) || ReferenceEquals(a, b);
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }

        /// <summary>Called once when the engine destroys this object (stand-in hook, not a Unity message).</summary>
        protected internal virtual void OnDestroyed() { }
        /// <summary>Called on a copy made by Instantiate after its fields were copied (stand-in hook).</summary>
        protected internal virtual void AfterClone() { }

        public static void Destroy(Object obj) { Destroy(obj, 0f); }
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.Pending.Add(new KeyValuePair<Object, double>(obj, Time.timeAsDouble + Math.Max(0f, t)));
        }
        /// <summary>
        /// Any live object is destroyed at once here, prefab assets and bundle assets included.
        /// Unity refuses to destroy an asset unless it is asked to allow that.
        /// </summary>
        public static void DestroyImmediate(Object obj) { if (Alive(obj)) obj.DestroyNow(); }
        internal virtual void DestroyNow() { if (_destroyed) return; _destroyed = true; Live.Remove(this); try { OnDestroyed(); } catch (Exception e) { Debug.LogException(e); } }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            go = go.transform.root.gameObject;
            SceneManager.Move(go, SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object { return Clone(original, parent, false, null, null); }
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object { return Clone(original, parent, instantiateInWorldSpace, null, null); }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return Clone(original, null, true, position, rotation); }

        static T Clone<T>(T original, Transform parent, bool worldStays, Vector3? pos, Quaternion? rot) where T : Object
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Fields are copied shallowly, so a reference-typed field such as a list stays
                // shared with the original. Unity's copy gets its own copy of the serialized data.
                Object copy = (Object)original.MemberwiseClone();
                copy._id = ++_nextId;
                copy._name = original._name + "(Clone)";
                Live.Add(copy);
                copy.AfterClone();
                return (T)copy;
            }
            GameObject clone = srcGo.CloneTree(parent, worldStays, pos, rot, out Dictionary<Object, Object> map);
            return (T)map[original];
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object { return FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode); }
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in Live)
            {
                if (!(o is T t) || o._destroyed) continue;
                GameObject go = o as GameObject ?? (o as Component)?.gameObject;
                if (go != null)
                {
                    if (!go.scene.isLoaded) continue;
                    if (findObjectsInactive == FindObjectsInactive.Exclude && !go.activeInHierarchy) continue;
                }
                found.Add(t);
            }
            found.Sort((a, b) => a._id.CompareTo(b._id));
            return found.ToArray();
        }
        public static T FindFirstObjectByType<T>() where T : Object { return FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault(); }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable message is sent here, because messages only reach MonoBehaviours.
        /// Unity sends both to a new ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> _components = new List<Component>();
        [NonSerialized] internal Transform _transform;
        [NonSerialized] internal int _scene;
        [NonSerialized] bool _active = true;

        public GameObject(string name) : this(name, SceneManager.Target) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }
        internal GameObject(string name, int scene)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            _scene = scene;
            SceneManager.RootAdd(this);
        }

        public Transform transform { get { return _transform; } }
        /// <summary>
        /// Any int is stored, including the -1 that LayerMask.NameToLayer gives for an unknown
        /// name. Unity logs an error for a layer outside 0 to 31 and does not set it.
        /// </summary>
        public int layer { get; set; }
        public bool isStatic { get; set; }
        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = _transform; t != null; t = t._parent) if (!t._go._active) return false;
                return !_destroyed;
            }
        }
        public Scene scene { get { return new Scene(_scene); } }
        internal bool IsAsset { get { return _scene == 0; } }

        public void SetActive(bool value)
        {
            if (_active == value || _destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) EngineLoop.Activate(this);
            else if (was && !activeInHierarchy) EngineLoop.Deactivate(this);
        }

        internal void Attach(Component c)
        {
            c._go = this;
            _components.Add(c);
        }
        internal void AddMissing() { _components.Add(null); }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return _transform;
            if (componentType == typeof(RectTransform)) return _transform is RectTransform r ? r : SwapRect();
            // RequireComponent and DisallowMultipleComponent are not read here. No required
            // component is added and a second copy is always attached, unlike Unity, which adds
            // required components and refuses a disallowed duplicate.
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            try { c.OnAttached(); } catch (Exception e) { Debug.LogException(e); }
            if (activeInHierarchy && !SceneManager.Loading && !IsAsset) EngineLoop.Wake(c);
            return c;
        }
        RectTransform SwapRect()
        {
            Transform old = _transform;
            var rt = new RectTransform();
            rt._go = this;
            rt._localPosition = old._localPosition; rt._localRotation = old._localRotation; rt._localScale = old._localScale;
            rt._parent = old._parent;
            rt._children.AddRange(old._children);
            foreach (Transform ch in rt._children) ch._parent = rt;
            if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            old._go = null;
            old.DestroyNow();
            return rt;
        }

        public T GetComponent<T>() { foreach (Component c in _components) if (c is T t && !c._destroyed) return t; return default(T); }
        public Component GetComponent(Type type) { foreach (Component c in _components) if (c != null && !c._destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in _components)
                if ((object)c == null) { if (typeof(T) == typeof(Component)) list.Add(default(T)); }
                else if (c is T t && !c._destroyed) list.Add(t);
            return list.ToArray();
        }
        public T GetComponentInParent<T>() { return GetComponentInParent<T>(false); }
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = _transform; t != null; t = t._parent)
            {
                if (!includeInactive && !t._go.activeInHierarchy) continue;
                T c = t._go.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
        public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(_transform, includeInactive, list);
            return list.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !t._go.activeInHierarchy) return;
            foreach (Component c in t._go._components) if (c is T x && !c._destroyed) list.Add(x);
            foreach (Transform ch in t._children.ToArray()) Collect(ch, includeInactive, list);
        }

        public static GameObject Find(string name)
        {
            // The name is compared whole here. Unity treats a name containing '/' as a path down
            // the hierarchy.
            return FindObjectsByType<GameObject>(FindObjectsSortMode.InstanceID).FirstOrDefault(g => g.name == name);
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (activeInHierarchy) EngineLoop.Deactivate(this);
            foreach (Transform ch in _transform._children.ToArray()) ch._go.DestroyNow();
            foreach (Component c in _components.ToArray())
                if ((object)c != null && !c._destroyed) c.DestroyComponent();
            if (_transform._parent != null) _transform._parent._children.Remove(_transform);
            else SceneManager.RootRemove(this);
            base.DestroyNow();
        }

        // Instantiate: copies this hierarchy, fields included, remapping references inside it.
        internal GameObject CloneTree(Transform parent, bool worldStays, Vector3? pos, Quaternion? rot, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = Copy(this, map, pairs, SceneManager.Target);
            root.name = name + "(Clone)";
            foreach (var p in pairs) CopyFields(p.Key, p.Value, map);
            foreach (var p in pairs) try { p.Value.AfterClone(); } catch (Exception e) { Debug.LogException(e); }
            Transform rt = root._transform;
            Vector3 wp = _transform.position; Quaternion wr = _transform.rotation;
            if (parent != null)
            {
                rt.SetParentRaw(parent);
                if (pos.HasValue) { rt.position = pos.Value; rt.rotation = rot.Value; }
                else if (worldStays) { rt.position = wp; rt.rotation = wr; }
            }
            else if (pos.HasValue) { rt._localPosition = pos.Value; rt._localRotation = rot.Value; }
            else { rt._localPosition = wp; rt._localRotation = wr; }
            if (root.activeInHierarchy && !root.IsAsset) EngineLoop.Activate(root);
            return root;
        }
        static GameObject Copy(GameObject src, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs, int scene)
        {
            var go = new GameObject(src.name, scene) { layer = src.layer, isStatic = src.isStatic };
            go._active = src._active;
            map[src] = go;
            foreach (Component c in src._components)
            {
                if ((object)c == null) { go.AddMissing(); continue; }
                if (c is Transform t)
                {
                    if (t is RectTransform srt) { var rt = go.SwapRect(); rt.CopyRect(srt); }
                    go._transform._localPosition = t._localPosition; go._transform._localRotation = t._localRotation; go._transform._localScale = t._localScale;
                    map[t] = go._transform;
                    continue;
                }
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                go.Attach(n);
                map[c] = n;
                pairs.Add(new KeyValuePair<Component, Component>(c, n));
            }
            foreach (Transform ch in src._transform._children)
            {
                GameObject cg = Copy(ch._go, map, pairs, scene);
                SceneManager.RootRemove(cg);
                cg._transform._parent = go._transform;
                go._transform._children.Add(cg._transform);
            }
            return go;
        }
        static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field not marked NonSerialized is copied, down to Behaviour, private
                    // ones and auto-property backing fields included. Unity's Instantiate copies
                    // only serialized fields, that is public ones or those with SerializeField.
                    if (f.IsNotSerialized) continue;
                    object v = f.GetValue(src);
                    f.SetValue(dst, Remap(v, map));
                }
        }
        static object Remap(object v, Dictionary<Object, Object> map)
        {
            // Only engine objects, arrays and List<> are rebuilt. Any other reference, such as an
            // instance of a plain serializable class, stays shared between source and copy, while
            // Unity gives the copy its own instance.
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            if (v is Array a && !(v is string))
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (v is IList l && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object x in l) copy.Add(Remap(x, map));
                return copy;
            }
            return v;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject _go;
        [NonSerialized] internal bool _awoken, _started, _enabledCalled;

        public GameObject gameObject { get { return _go; } }
        public Transform transform { get { return _go != null ? _go._transform : null; } }

        /// <summary>Runs right after the component is attached, before Awake (stand-in hook).</summary>
        protected internal virtual void OnAttached() { }

        public T GetComponent<T>() { return _go.GetComponent<T>(); }
        public Component GetComponent(Type type) { return _go.GetComponent(type); }
        public T GetComponentInParent<T>() { return _go.GetComponentInParent<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return _go.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return _go.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return _go.GetComponentsInChildren<T>(includeInactive); }

        internal override void DestroyNow()
        {
            // Destroying a Transform destroys its whole GameObject here. Unity refuses to destroy
            // a Transform component and logs an error instead.
            if (this is Transform) { if (_go != null) _go.DestroyNow(); else base.DestroyNow(); return; }
            DestroyComponent();
        }
        internal void DestroyComponent()
        {
            if (_destroyed) return;
            if (_enabledCalled) { _enabledCalled = false; EngineLoop.Send(this, "OnDisable"); }
            if (this is MonoBehaviour mb) mb.StopAllCoroutines();
            if (_awoken) EngineLoop.Send(this, "OnDestroy");
            if (_go != null && !(this is Transform)) _go._components.Remove(this);
            base.DestroyNow();
        }
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (_go == null || !_go.activeInHierarchy || !_awoken) return;
                if (value && !_enabledCalled) { _enabledCalled = true; EngineLoop.Send(this, "OnEnable"); }
                else if (!value && _enabledCalled) { _enabledCalled = false; EngineLoop.Send(this, "OnDisable"); }
            }
        }
        public bool isActiveAndEnabled { get { return _enabled && _go != null && _go.activeInHierarchy; } }
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> _routines;

        public MonoBehaviour() { EngineLoop.Behaviours.Add(this); }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (_go == null || !_go.activeInHierarchy) { Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!"); return null; }
            var c = new Coroutine(this, routine);
            (_routines ??= new List<Coroutine>()).Add(c);
            c.Advance();
            return c;
        }
        public void StopAllCoroutines()
        {
            if (_routines == null) return;
            foreach (Coroutine c in _routines) c.Done = true;
            _routines.Clear();
        }
        protected internal override void OnDestroyed() { EngineLoop.Behaviours.Remove(this); }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Every operation counts as finished as soon as it is made, so a coroutine that yields it
        /// resumes on the next frame. Unity's operations can take many frames.
        /// </summary>
        public bool isDone { get; internal set; } = true;
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        readonly MonoBehaviour _owner;
        internal object Waiting;
        internal int YieldFrame;
        internal double WakeAt;
        internal bool Done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { _owner = owner; _stack.Push(routine); }

        internal void Advance()
        {
            while (!Done)
            {
                IEnumerator top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); moved = false; _stack.Clear(); }
                if (!moved)
                {
                    if (_stack.Count > 0) _stack.Pop();
                    if (_stack.Count == 0) { Done = true; _owner._routines?.Remove(this); return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { _stack.Push(nested); continue; }
                Waiting = y;
                YieldFrame = Time.frameCount;
                if (y is WaitForSeconds w) WakeAt = Time.timeAsDouble + w.Seconds;
                return;
            }
        }

        // Whether the routine resumes in this phase (fixed: after FixedUpdate; otherwise after Update).
        internal bool Due(bool fixedPhase)
        {
            if (Done) return false;
            if (Waiting is WaitForFixedUpdate) return fixedPhase;
            if (fixedPhase) return false;
            if (Waiting is WaitForSeconds) return Time.timeAsDouble >= WakeAt - 1e-9;
            if (Waiting is Coroutine c) return c.Done;
            if (Waiting is AsyncOperation op) return op.isDone && Time.frameCount > YieldFrame;
            return Time.frameCount > YieldFrame;
        }
    }

    public static class Time
    {
        internal static double _time, _fixedTime, _nextFixed;
        internal static float _delta = 1f / 60f;
        internal static bool _inFixed;
        public static float time { get { return (float)timeAsDouble; } }
        public static double timeAsDouble { get { return _inFixed ? _fixedTime : _time; } }
        public static float deltaTime { get { return _inFixed ? fixedDeltaTime : _delta; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// The unscaled values always equal the scaled ones here, as this time has no scale to
        /// remove.
        /// </summary>
        public static float unscaledTime { get { return time; } }
        public static double unscaledTimeAsDouble { get { return timeAsDouble; } }
        public static float unscaledDeltaTime { get { return deltaTime; } }
        public static int frameCount { get; internal set; }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        internal static void Emit(string condition, string stackTrace, LogType type) { logMessageReceived?.Invoke(condition, stackTrace, type); }
    }

    public static class Debug
    {
        public static void Log(object message) { Application.Emit(message != null ? message.ToString() : "Null", "", LogType.Log); }
        public static void LogWarning(object message) { Application.Emit(message != null ? message.ToString() : "Null", "", LogType.Warning); }
        public static void LogError(object message) { Application.Emit(message != null ? message.ToString() : "Null", "", LogType.Error); }
        public static void LogException(Exception exception) { Application.Emit(exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception); }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().Where(o => !o._destroyed).OrderBy(o => o.GetInstanceID()).ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform _parent;
        [NonSerialized] internal readonly List<Transform> _children = new List<Transform>();
        [NonSerialized] internal Vector3 _localPosition;
        [NonSerialized] internal Quaternion _localRotation = Quaternion.identity;
        [NonSerialized] internal Vector3 _localScale = Vector3.one;

        public Transform parent { get { return _parent; } set { SetParent(value, true); } }
        public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount { get { return _children.Count; } }
        public Transform GetChild(int index) { return _children[index]; }
        public IEnumerator GetEnumerator() { return _children.ToList().GetEnumerator(); }

        public Vector3 localPosition { get { return _localPosition; } set { _localPosition = value; } }
        public Quaternion localRotation { get { return _localRotation; } set { _localRotation = value.normalized; } }
        public Vector3 localScale { get { return _localScale; } set { _localScale = value; } }
        public Vector3 localEulerAngles { get { return _localRotation.eulerAngles; } set { _localRotation = Quaternion.Euler(value); } }
        public Vector3 position
        {
            get { return _parent == null ? _localPosition : _parent.TransformPoint(_localPosition); }
            set { _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value); }
        }
        public Quaternion rotation
        {
            get { return _parent == null ? _localRotation : _parent.rotation * _localRotation; }
            set { _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized; }
        }
        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }
        public Vector3 lossyScale { get { return _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale); } }
        public Vector3 forward { get { return rotation * Vector3.forward; } }
        public Vector3 right { get { return rotation * Vector3.right; } }
        public Vector3 up { get { return rotation * Vector3.up; } }

        public Vector3 TransformPoint(Vector3 p) { return position + rotation * Vector3.Scale(lossyScale, p); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, l = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x != 0 ? l.x / s.x : 0, s.y != 0 ? l.y / s.y : 0, s.z != 0 ? l.z / s.z : 0);
        }
        public Vector3 InverseTransformDirection(Vector3 d) { return Quaternion.Inverse(rotation) * d; }
        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = _localRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }

        public int GetSiblingIndex()
        {
            if (_parent != null) return _parent._children.IndexOf(this);
            return SceneManager.Roots(_go._scene).IndexOf(_go);
        }
        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; t != null; t = t._parent) if (t == parent) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c._go.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || p != null && p.IsChildOf(this)) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            bool was = _go.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(ps.x != 0 ? ws.x / ps.x : ws.x, ps.y != 0 ? ws.y / ps.y : ws.y, ps.z != 0 ? ws.z / ps.z : ws.z);
            }
            bool now = _go.activeInHierarchy;
            if (!was && now && !_go.IsAsset) EngineLoop.Activate(_go);
            else if (was && !now) EngineLoop.Deactivate(_go);
        }
        internal void SetParentRaw(Transform p)
        {
            if (_parent != null) _parent._children.Remove(this); else SceneManager.RootRemove(_go);
            _parent = p;
            if (p != null) { p._children.Add(this); SetScene(p._go._scene); }
            else SceneManager.RootAdd(_go);
        }
        internal void SetScene(int scene)
        {
            _go._scene = scene;
            foreach (Transform c in _children) c.SetScene(scene);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin
        {
            get { return anchoredPosition - new Vector2(sizeDelta.x * pivot.x, sizeDelta.y * pivot.y); }
            set
            {
                Vector2 o = value - offsetMin;
                sizeDelta = sizeDelta - o;
                anchoredPosition = anchoredPosition + new Vector2(o.x * (1 - pivot.x), o.y * (1 - pivot.y));
            }
        }
        public Vector2 offsetMax
        {
            get { return anchoredPosition + new Vector2(sizeDelta.x * (1 - pivot.x), sizeDelta.y * (1 - pivot.y)); }
            set
            {
                Vector2 o = value - offsetMax;
                sizeDelta = sizeDelta + o;
                anchoredPosition = anchoredPosition + new Vector2(o.x * pivot.x, o.y * pivot.y);
            }
        }
        // The parent's rect, or the screen (1920 x 1080) at the top of a UI tree.
        public Rect rect
        {
            get
            {
                Rect p = _parent is RectTransform pr ? pr.rect : new Rect(0, 0, 1920, 1080);
                float w = sizeDelta.x + (anchorMax.x - anchorMin.x) * p.width, h = sizeDelta.y + (anchorMax.y - anchorMin.y) * p.height;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
        internal void CopyRect(RectTransform s)
        {
            anchorMin = s.anchorMin; anchorMax = s.anchorMax; pivot = s.pivot; sizeDelta = s.sizeDelta; anchoredPosition = s.anchoredPosition;
        }
    }

    /// <summary>
    /// The stand-in's frame driver (not Unity API): the host program and the tests step frames with it.
    /// Each frame: Time advances, FixedUpdate and physics at fixed steps, Start, Update, coroutines,
    /// LateUpdate, then the destroys that are due.
    /// </summary>
    public static class EngineLoop
    {
        public static float FrameTime = 1f / 60f;
        public static event Action Resetting;
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<KeyValuePair<Object, double>> Pending = new List<KeyValuePair<Object, double>>();
        static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> _methods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        public static void Step()
        {
            // destroys asked for between frames (by the host) are done before the frame, as Unity does before the next frame
            DestroyDue();
            Time.frameCount++;
            Time._delta = FrameTime;
            Time._time += FrameTime;
            // As in Unity, the first fixed step comes at time 0, before the first Update.
            while (Time._nextFixed <= Time._time + 1e-7)
            {
                Time._fixedTime = Time._nextFixed;
                Time._nextFixed += Time.fixedDeltaTime;
                Time._inFixed = true;
                try
                {
                    RunStarts();
                    Each("FixedUpdate");
                    Physics.Step();
                    Resume(true);
                }
                finally { Time._inFixed = false; }
            }
            RunStarts();
            Each("Update");
            Resume(false);
            Each("LateUpdate");
            DestroyDue();
        }
        static void DestroyDue()
        {
            for (int i = 0; i < Pending.Count; i++)
            {
                if (Pending[i].Value > Time._time + 1e-9) continue;
                Object o = Pending[i].Key;
                Pending.RemoveAt(i--);
                if (o) o.DestroyNow();
            }
        }
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int i = 0; i < frames; i++) Step();
        }
        /// <summary>Destroys every object, unloads every scene and starts the clock again.</summary>
        public static void Reset()
        {
            foreach (Object o in Object.Live.OfType<GameObject>().Where(g => g.transform._parent == null).ToList()) o.DestroyNow();
            foreach (Object o in Object.Live.ToList()) o.DestroyNow();
            Object.Live.Clear();
            Behaviours.Clear();
            Pending.Clear();
            SceneManager.ResetAll();
            AssetBundle.UnloadAll();
            Physics.Clear();
            Time._time = Time._fixedTime = Time._nextFixed = 0;
            Time.frameCount = 0;
            Resetting?.Invoke();
        }

        static bool Runs(MonoBehaviour b) { return b && b._started && b.isActiveAndEnabled; }
        static void RunStarts()
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (b && !b._started && b._awoken && b.isActiveAndEnabled && !b._go.IsAsset) { b._started = true; Send(b, "Start"); }
        }
        static void Each(string message)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray()) if (Runs(b)) Send(b, message);
        }
        static void Resume(bool fixedPhase)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (!b || b._routines == null || b._routines.Count == 0) continue;
                foreach (Coroutine c in b._routines.ToArray()) if (b && c.Due(fixedPhase)) c.Advance();
            }
        }

        internal static MethodInfo Method(Type t, string message)
        {
            var key = new KeyValuePair<Type, string>(t, message);
            if (_methods.TryGetValue(key, out MethodInfo m)) return m;
            for (Type x = t; x != null && x != typeof(MonoBehaviour) && m == null; x = x.BaseType)
                m = x.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == message && mi.GetParameters().Length <= 1);
            return _methods[key] = m;
        }
        /// <summary>Sends a Unity message to a MonoBehaviour; an exception is logged like Unity does.</summary>
        internal static void Send(Component c, string message, object arg = null)
        {
            if (!(c is MonoBehaviour)) return;
            MethodInfo m = Method(c.GetType(), message);
            if (m == null) return;
            try { m.Invoke(c, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }
        internal static void Wake(Component c)
        {
            if (c._destroyed) return;
            if (!c._awoken) { c._awoken = true; Send(c, "Awake"); }
            if (!c._destroyed && !c._enabledCalled && (!(c is Behaviour b) || b.enabled) && c._go.activeInHierarchy)
            {
                c._enabledCalled = true;
                Send(c, "OnEnable");
            }
        }
        internal static void Activate(GameObject go)
        {
            if (go.IsAsset || !go.activeSelf) return;
            foreach (Component c in go._components.ToArray()) if ((object)c != null && go.activeInHierarchy) Wake(c);
            foreach (Transform ch in go.transform._children.ToArray()) Activate(ch._go);
        }
        internal static void Deactivate(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
            {
                if ((object)c == null) continue;
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c._enabledCalled) { c._enabledCalled = false; Send(c, "OnDisable"); }
            }
            foreach (Transform ch in go.transform._children.ToArray()) if (ch._go.activeSelf) Deactivate(ch._go);
        }

        /// <summary>A prefab asset (stand-in extra): in no scene, never awake, a source for Instantiate.</summary>
        public static GameObject Prefab(string name, params Type[] components)
        {
            var go = new GameObject(name, 0);
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0 }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly int handle;
        internal Scene(int h) { handle = h; }
        public string name { get { return SceneManager.Data(handle)?.Name; } }
        public bool isLoaded { get { return SceneManager.Data(handle)?.Loaded ?? false; } }
        public GameObject[] GetRootGameObjects() { return isLoaded ? SceneManager.Roots(handle).ToArray() : new GameObject[0]; }
        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public bool Equals(Scene other) { return handle == other.handle; }
        public override bool Equals(object o) { return o is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int Handle; public string Name; public bool Loaded = true; public readonly List<GameObject> Roots = new List<GameObject>(); }
        static readonly Dictionary<int, SceneData> _scenes = new Dictionary<int, SceneData>();
        static readonly List<GameObject> _none = new List<GameObject>();
        static int _next = 1, _active;
        internal static int DontDestroyScene = -1;
        internal static bool Loading;
        static int _loadingInto;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        internal static SceneData Data(int h) { return _scenes.TryGetValue(h, out SceneData d) ? d : null; }
        internal static List<GameObject> Roots(int h) { return Data(h)?.Roots ?? _none; }
        // Where a new GameObject goes: the scene being loaded, else the active scene.
        internal static int Target { get { if (Loading) return _loadingInto; if (_active == 0) _active = Add("Main").Handle; return _active; } }
        static SceneData Add(string name)
        {
            var d = new SceneData { Handle = _next++, Name = name };
            _scenes[d.Handle] = d;
            return d;
        }
        internal static void RootAdd(GameObject go) { if (go._scene != 0) Data(go._scene)?.Roots.Add(go); }
        internal static void RootRemove(GameObject go) { Data(go._scene)?.Roots.Remove(go); }
        internal static void Move(GameObject go, int scene)
        {
            if (go.transform.parent != null || go._scene == scene) return;
            if (scene == DontDestroyScene && Data(scene) == null) { var d = Add("DontDestroyOnLoad"); DontDestroyScene = d.Handle; scene = d.Handle; }
            RootRemove(go);
            go.transform.SetScene(scene);
            RootAdd(go);
        }
        internal static void ResetAll() { _scenes.Clear(); _active = 0; DontDestroyScene = -1; }

        public static Scene GetActiveScene() { return new Scene(Target); }
        public static bool SetActiveScene(Scene scene) { if (!scene.isLoaded) return false; _active = scene.handle; return true; }
        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            if (go == null || !scene.isLoaded) throw new ArgumentException("MoveGameObjectToScene needs a GameObject and a loaded scene");
            // A GameObject that has a parent is left where it is, silently. Unity throws when the
            // GameObject is not a root.
            Move(go, scene.handle);
        }
        /// <summary>An empty scene, loaded additively (Unity's CreateScene).</summary>
        public static Scene CreateScene(string sceneName) { return new Scene(Add(sceneName).Handle); }

        /// <summary>Loads a scene that a loaded AssetBundle holds, by name or path. sceneLoaded is raised after the objects' Awake and OnEnable.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            AssetBundle.SceneSource src = AssetBundle.FindScene(sceneName);
            if (src == null) throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
            if (mode == LoadSceneMode.Single)
                foreach (SceneData d in _scenes.Values.Where(s => s.Loaded && s.Handle != DontDestroyScene).ToList()) Unload(d);
            SceneData data = Add(src.Name);
            if (mode == LoadSceneMode.Single || _active == 0) _active = data.Handle;
            bool outer = Loading; int before = _loadingInto;
            Loading = true; _loadingInto = data.Handle;
            List<GameObject> made;
            // The scene's objects are built, awoken and enabled at once, and in Single mode the
            // old scenes are destroyed before this call returns. Unity's LoadScene finishes on the
            // next frame.
            try { made = src.Build(); }
            finally { Loading = outer; _loadingInto = before; }
            foreach (GameObject g in made) if (g) EngineLoop.Activate(g);
            sceneLoaded?.Invoke(new Scene(data.Handle), mode);
        }
        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData d = Data(scene.handle);
            if (d == null || !d.Loaded) throw new ArgumentException("Scene to unload is invalid");
            // The scene is destroyed at once, even when it is the only loaded scene. Unity unloads
            // over later frames and refuses to unload the last loaded scene.
            Unload(d);
            return new AsyncOperation();
        }
        static void Unload(SceneData d)
        {
            foreach (GameObject g in d.Roots.ToList()) g.DestroyNow();
            d.Loaded = false;
            if (_active == d.Handle) _active = _scenes.Values.FirstOrDefault(s => s.Loaded && s.Handle != DontDestroyScene)?.Handle ?? 0;
        }
    }
}
