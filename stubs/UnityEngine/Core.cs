// Stand-in for the Unity engine's object model: Object with Unity's null semantics, Destroy and
// Instantiate, GameObject, Component, Transform with a real hierarchy, Behaviour/MonoBehaviour with
// their messages and coroutines, scenes, Time, Debug and the frame loop that drives them (Engine.Step,
// stand-in only).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        static int nextID;
        int instanceID = ++nextID;
        internal bool destroyed, destroyQueued;
        string objectName = "";

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public int GetInstanceID() => instanceID;

        static bool IsNull(Object o) => (object)o == null || o.destroyed;
        public static implicit operator bool(Object o) => !IsNull(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => instanceID;

        /// <summary>Destroys at the end of the current frame, like Unity.</summary>
        public static void Destroy(Object o) { if (o) Engine.QueueDestroy(o); }
        public static void DestroyImmediate(Object o) { if (o) Engine.DestroyNow(o); }
        /// <summary>
        /// Unity accepts only root objects here and warns otherwise; this stub keeps a child object
        /// by moving the whole root it hangs under.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go) go.transform.root.gameObject.scene = SceneManager.Persistent;
        }
        internal virtual void OnDestroyed() { }
        protected virtual Object CloneObject() => (Object)MemberwiseClone();

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);
        /// <summary>A copy; GameObjects and components copy their whole hierarchy, under the parent when one is given.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Cloner.Clone(go, parent);
            if (original is Component c)
            {
                GameObject copy = Cloner.Clone(c.gameObject, parent);
                return (T)(Object)copy.components[c.gameObject.components.IndexOf(c)];
            }
            // This stub makes a shallow copy, so lists, arrays and other references stay shared
            // with the original; Unity copies the serialised fields into new ones.
            Object clone = original.CloneObject();
            clone.Reset(original.name + "(Clone)");
            return (T)clone;
        }
        internal void Reset(string newName)
        {
            instanceID = ++nextID;
            destroyed = destroyQueued = false;
            objectName = newName;
        }
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Engine.Objects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                    if (c is T t) found.Add(t);
            }
            return found.ToArray();
        }
    }

    /// <summary>Copies a GameObject hierarchy the way Instantiate does: each component is made anew
    /// and its serialisable fields copied, with references into the copied hierarchy pointed at the
    /// copies; events and other non-serialised state start fresh.</summary>
    static class Cloner
    {
        const BindingFlags FieldFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        public static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform)) CopyFields(c, pair.Value, c.GetType(), map);
            copy.name = original.name + "(Clone)";
            if (parent) copy.transform.SetParent(parent, false);
            else { copy.transform.localPosition = original.transform.position; copy.transform.localRotation = original.transform.rotation; }
            copy.Activate(true);
            return copy;
        }
        static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(original.name) { layer = original.layer };
            copy.activeSelf = original.activeSelf;
            map[original] = copy;
            Transform t = original.transform;
            copy.transform.localPosition = t.localPosition; copy.transform.localRotation = t.localRotation; copy.transform.localScale = t.localScale;
            map[t] = copy.transform;
            foreach (Component c in original.components)
                if (!(c is Transform))
                {
                    var clone = (Component)Activator.CreateInstance(c.GetType(), true);
                    clone.gameObject = copy;
                    copy.components.Add(clone);
                    map[c] = clone;
                }
            foreach (Transform child in t.children.ToArray())
                CopyTree(child.gameObject, map).transform.SetParentRaw(copy.transform);
            return copy;
        }
        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo field in t.GetFields(FieldFlags))
                    if ((t != typeof(Behaviour) || field.Name == "enabledValue") && !field.IsDefined(typeof(NonSerializedAttribute)) && Copyable(field.FieldType))
                        field.SetValue(to, CopyValue(field.GetValue(from), map));
        }
        static bool Copyable(Type t) => t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t)
            || t.IsArray && Copyable(t.GetElementType())
            || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0])
            || t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");
        static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case string _: return value;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case Array array:
                    Array copy = (Array)array.Clone();
                    if (!array.GetType().GetElementType().IsValueType)
                        for (int i = 0; i < copy.Length; i++) copy.SetValue(CopyValue(copy.GetValue(i), map), i);
                    return copy;
                case IList list when value.GetType().IsGenericType:
                    IList listCopy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) listCopy.Add(CopyValue(item, map));
                    return listCopy;
                default:
                    if (value.GetType().IsValueType) return value;
                    object fresh = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(value.GetType());
                    CopyFields(value, fresh, value.GetType(), map);
                    return fresh;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Scene scene { get; internal set; }
        public Transform transform { get; }
        public int layer;
        public bool activeSelf { get; internal set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = new Transform { gameObject = this };
            components.Add(transform);
            Engine.Objects.Add(this);
        }
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            bool before = activeInHierarchy;
            activeSelf = value;
            if (before != activeInHierarchy) Activate(activeInHierarchy);
        }
        /// <summary>Runs Awake/OnEnable or OnDisable on this object's behaviours and its children's.</summary>
        internal void Activate(bool active)
        {
            if (active && !activeInHierarchy) return;
            foreach (Component c in components.ToArray())
                if (c is Behaviour b) { if (active) b.Wake(); else b.Sleep(); }
            foreach (Transform child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.Activate(active);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(require.m_Type) == null) AddComponent(require.m_Type);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.Wake();
            return c;
        }
        public T GetComponent<T>() { foreach (Component c in components) if (c is T t && c) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c) && c) return c; return null; }
        public T[] GetComponents<T>() => components.OfType<T>().Where(c => (Component)(object)c).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.components) if (c is T t && c) found.Add(t);
            foreach (Transform child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy || t == transform) { T found = t.gameObject.GetComponent<T>(); if (found != null) return found; }
            return default;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) Engine.DestroyNow(child.gameObject);
            foreach (Component c in components.ToArray()) Engine.DestroyNow(c);
            transform.SetParentRaw(null);
            Engine.Objects.Remove(this);
        }
    }

    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type;
        public RequireComponent(Type type) { m_Type = type; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject ? gameObject.name : base.name; set { if (gameObject) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        internal override void OnDestroyed() { if (gameObject) gameObject.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool awoken, started, active;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                if (awoken && gameObject && gameObject.activeInHierarchy) { if (value) Enable(); else Disable(); }
            }
        }
        public bool isActiveAndEnabled => this && enabledValue && gameObject.activeInHierarchy;
        internal void Wake()
        {
            if (!awoken) { awoken = true; Engine.Register(this); Message("Awake"); }
            if (enabledValue && !active && this) Enable();
        }
        internal void Sleep() { if (active) Disable(); Engine.StopCoroutines(this); }
        void Enable() { active = true; Message("OnEnable"); }
        void Disable() { active = false; Message("OnDisable"); }
        internal virtual void Message(string message) { }
        /// <summary>Engine-side work of built-in components (animators, audio), run once a frame.</summary>
        internal virtual void EngineUpdate(float dt) { }
        internal override void OnDestroyed()
        {
            if (active) Disable();
            Engine.StopCoroutines(this);
            if (awoken) Message("OnDestroy");
            Engine.Unregister(this);
            base.OnDestroyed();
        }
    }

    public class MonoBehaviour : Behaviour
    {
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string message)
        {
            if (messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && found == null; t = t.BaseType)
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return messages[(type, message)] = found;
        }
        internal override void Message(string message)
        {
            MethodInfo method = Find(GetType(), message);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);
    }

    public sealed class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;
        public Transform root { get { Transform t = this; while (t.parentTransform != null) t = t.parentTransform; return t; } }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal void SetParentRaw(Transform value)
        {
            if (parentTransform != null) parentTransform.children.Remove(this);
            parentTransform = value;
            if (value != null) value.children.Add(this);
        }
        public void SetParent(Transform value) => SetParent(value, true);
        public void SetParent(Transform value, bool worldPositionStays)
        {
            if (value == null) value = null;
            if (value == parentTransform) return;
            Vector3 position = this.position; Quaternion rotation = this.rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            SetParentRaw(value);
            if (value == null) gameObject.scene = SceneManager.GetActiveScene();
            if (worldPositionStays)
            {
                this.position = position; this.rotation = rotation;
                Vector3 parentScale = value != null ? value.lossyScale : Vector3.one;
                localScale = new Vector3(Div(scale.x, parentScale.x), Div(scale.y, parentScale.y), Div(scale.z, parentScale.z));
            }
            if (wasActive != gameObject.activeInHierarchy) gameObject.Activate(!wasActive);
        }
        static float Div(float a, float b) => Mathf.Abs(b) < 1e-9f ? a : a / b;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform != null ? parentTransform.localToWorldMatrix * local : local;
            }
        }
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
        public Vector3 position
        {
            get => parentTransform != null ? parentTransform.TransformPoint(localPosition) : localPosition;
            set => localPosition = parentTransform != null ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => parentTransform != null ? parentTransform.rotation * localRotation : localRotation;
            set => localRotation = parentTransform != null ? Quaternion.Inverse(parentTransform.rotation) * value : value;
        }
        public Vector3 lossyScale
        {
            get
            {
                Vector3 s = localScale;
                for (Transform t = parentTransform; t != null; t = t.parentTransform) s = Vector3.Scale(s, t.localScale);
                return s;
            }
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformPoint(Vector3 point) => worldToLocalMatrix.MultiplyPoint3x4(point);
        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t.parentTransform) if (t == other) return true;
            return false;
        }
        /// <summary>Finds a descendant by a slash-separated path of child names.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waiting;
        internal float resumeAt;
        internal bool stopped, done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
    }
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    public static class Debug
    {
        /// <summary>Where the log goes; the console by default.</summary>
        public static Action<string> Sink = Console.WriteLine;
        public static void Log(object message) => Sink(message?.ToString());
        public static void LogWarning(object message) => Sink("[Warning] " + message);
        public static void LogError(object message) => Sink("[Error] " + message);
        public static void LogException(Exception exception) => Sink("[Exception] " + exception);
    }

    /// <summary>The frame loop. Stand-in only: the host (the example or a test) calls Step once a
    /// frame with a fixed time step, which keeps every run deterministic.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> doomed = new List<Object>();

        internal static void Register(Behaviour b) { if (!behaviours.Contains(b)) behaviours.Add(b); }
        internal static void Unregister(Behaviour b) => behaviours.Remove(b);

        /// <summary>Runs one frame of dt seconds: Start, FixedUpdate, Update, coroutines, the built-in
        /// components, LateUpdate, then the destructions due.</summary>
        public static void Step(float dt)
        {
            // realtimeSinceStartup counts only the stepped time here, unlike Unity, where it
            // follows the wall clock.
            Time.deltaTime = dt; Time.time += dt; Time.realtimeSinceStartup += dt;
            Starts();
            // FixedUpdate runs exactly once a frame in this stub; Unity runs it as often as the
            // fixed time step fits into the elapsed time, which can be zero times.
            Each("FixedUpdate");
            Starts();
            Each("Update");
            RunCoroutines();
            foreach (Behaviour b in Live()) if (b.isActiveAndEnabled) b.EngineUpdate(dt);
            Each("LateUpdate");
            Flush();
        }
        /// <summary>Runs frames of dt until the given seconds have passed.</summary>
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            for (float t = 0f; t < seconds - 1e-5f; t += dt) Step(dt);
        }
        static Behaviour[] Live() => behaviours.ToArray();
        static void Starts()
        {
            foreach (Behaviour b in Live())
                if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Message("Start"); }
        }
        static void Each(string message)
        {
            foreach (Behaviour b in Live())
                if (b.started && b.isActiveAndEnabled && b is MonoBehaviour) b.Message(message);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            coroutines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopCoroutines(Behaviour owner)
        {
            foreach (Coroutine c in coroutines) if (c.owner == (object)owner) c.stopped = true;
        }
        static void RunCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (c.stopped || c.done) continue;
                if (c.waiting is WaitForSeconds && Time.time < c.resumeAt) continue;
                if (c.waiting is Coroutine inner && !inner.done && !inner.stopped) continue;
                Advance(c);
            }
            coroutines.RemoveAll(c => c.stopped || c.done);
        }
        static void Advance(Coroutine c)
        {
            while (c.stack.Count > 0)
            {
                if (c.stopped || !c.owner) { c.stopped = true; return; }
                IEnumerator top = c.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); c.done = true; return; }
                if (!more) { c.stack.Pop(); continue; }
                object current = top.Current;
                if (current is IEnumerator nested) { c.stack.Push(nested); continue; }
                c.waiting = current;
                if (current is WaitForSeconds wait) c.resumeAt = Time.time + wait.seconds;
                return;
            }
            c.done = true;
        }

        internal static void QueueDestroy(Object target)
        {
            if (target.destroyQueued) return;
            target.destroyQueued = true;
            doomed.Add(target);
        }
        internal static void DestroyNow(Object target)
        {
            if (target.destroyed) return;
            target.OnDestroyed();
            target.destroyed = true;
        }
        /// <summary>Carries out the destructions asked for, and those they ask for in turn.</summary>
        public static void Flush()
        {
            while (doomed.Count > 0)
            {
                Object[] due = doomed.ToArray();
                doomed.Clear();
                foreach (Object target in due) DestroyNow(target);
            }
        }
        /// <summary>Destroys every object, kept ones too, and stops every coroutine: a fresh start for the next host.</summary>
        public static void Reset()
        {
            foreach (GameObject go in Objects.ToArray()) if (go && go.transform.parent == null) DestroyNow(go);
            foreach (Object target in doomed) DestroyNow(target);
            doomed.Clear(); coroutines.Clear();
        }
        /// <summary>Destroys every object of the given scene, as unloading it does.</summary>
        internal static void Unload(Scene scene)
        {
            foreach (GameObject go in Objects.ToArray())
                if (go && go.transform.parent == null && go.scene == scene) DestroyNow(go);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public struct Scene : IEquatable<Scene>
    {
        readonly int handle;
        public string name { get; }
        internal Scene(int handle, string name) { this.handle = handle; this.name = name; }
        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object other) => other is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static class SceneManager
    {
        static int nextHandle = 1;
        static Scene active = new Scene(nextHandle++, "");
        internal static readonly Scene Persistent = new Scene(-1, "");
        public static event Events.UnityAction<Scene, Scene> activeSceneChanged;
        public static Scene GetActiveScene() => active;
        /// <summary>Makes a new scene of that name active, raises activeSceneChanged, then unloads the
        /// old scene's objects (not those kept with DontDestroyOnLoad). The host then builds the scene.</summary>
        public static void LoadScene(string sceneName)
        {
            Scene old = active;
            active = new Scene(nextHandle++, sceneName);
            activeSceneChanged?.Invoke(old, active);
            Engine.Unload(old);
        }
    }
}
