// Stand-in for Unity (UnityEngine): Core. Plain own code written from the plug-in's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>Marks a non-public field as serialized: cloning copies it.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get => objectName; set => objectName = value; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity's null: a destroyed object equals null and converts to false.
        static bool Alive(Object o) => !(o is null) && !o.destroyed;
        public static implicit operator bool(Object exists) => Alive(exists);
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !Alive(x), yNull = !Alive(y);
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        /// <summary>At the end of the frame.</summary>
        public static void Destroy(Object obj) => Engine.DestroyLater(obj, 0f);
        public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);
        public static void DestroyImmediate(Object obj) => Engine.DestroyNow(obj);
        /// <summary>There are no scene loads here, so every object already outlives them.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>A live copy: GameObjects and Components copy their hierarchy, other objects
        /// are copied member by member.</summary>
        public static T Instantiate<T>(T original) where T : Object => Engine.Copy(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            Engine.Copy(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            Engine.Copy(original, null, false, (position, rotation));

        /// <summary>A member-wise copy with a new instance id.</summary>
        internal Object CopyAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            copy.destroyed = false;
            copy.objectName = objectName + "(Clone)";
            copy.OnCopied();
            return copy;
        }

        /// <summary>Lets a copy stop sharing the containers it changes in place.</summary>
        internal virtual void OnCopied() { }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var o = (T)Activator.CreateInstance(typeof(T), true);
            Engine.Send(o, Engine.Msg.Awake);
            Engine.Send(o, Engine.Msg.OnEnable);
            return o;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        readonly Transform tr;
        internal bool active = true;
        internal bool assetRoot;
        internal bool dying;

        /// <summary>Live, active, at the root, at the origin.</summary>
        public GameObject(string name) : this(name, typeof(Transform)) { }

        /// <summary>A Transform type among the components (RectTransform) replaces the Transform.</summary>
        public GameObject(string name, params Type[] components)
            : this(name, Array.Find(components ?? new Type[0], t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform))
        {
            foreach (var t in components ?? new Type[0]) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        GameObject(string name, Type transformType)
        {
            this.name = name;
            tr = (Transform)Engine.Create(transformType, this);
            components.Add(tr);
        }

        internal static GameObject Raw(string name, Type transformType) => new GameObject(name, transformType);

        public Transform transform => tr;
        public int layer { get; set; }
        public bool activeSelf => active;

        /// <summary>Active itself and through its parents, alive, and not part of a prefab asset.</summary>
        public bool activeInHierarchy => ActiveChain && !IsAsset;

        // Active itself and through its parents, whether or not it is a prefab asset.
        internal bool ActiveChain
        {
            get
            {
                if (destroyed) return false;
                for (var t = tr; !(t is null); t = t.parentT) if (!t.gameObject.active) return false;
                return true;
            }
        }

        internal bool IsAsset => tr.root.gameObject.assetRoot;

        public void SetActive(bool value)
        {
            // A destroyed object ignores the call silently here, whereas in Unity using a
            // destroyed GameObject throws a MissingReferenceException.
            if (destroyed || active == value) return;
            active = value;
            Engine.RefreshTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed || componentType == null || componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType)
                || typeof(Transform).IsAssignableFrom(componentType)) return null;
            var c = Engine.Create(componentType, this);
            components.Add(c);
            Engine.Enlist(c);
            Engine.Refresh(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || ActiveChain) Collect(this, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || ActiveChain) Collect(this, includeInactive, list, false);
            return list.ToArray();
        }

        // Depth first, the object before its children; inactive branches only when asked.
        static bool Collect<T>(GameObject go, bool includeInactive, List<T> into, bool firstOnly)
        {
            foreach (var c in go.components)
                if (c is T t) { into.Add(t); if (firstOnly) return true; }
            foreach (var child in go.tr.children)
                if ((includeInactive || child.gameObject.active) && Collect(child.gameObject, includeInactive, into, firstOnly)) return true;
            return false;
        }

        public T GetComponentInParent<T>()
        {
            for (var t = tr; !(t is null); t = t.parentT)
            {
                if (!t.gameObject.ActiveChain) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        readonly GameObject owner;
        // the engine's view of this component
        internal bool awoken, running, started;
        internal int order;

        public Component() { owner = Engine.creating; }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;
        public override string name
        {
            get => owner is null ? base.name : owner.name;
            set { if (owner is null) base.name = value; else owner.name = value; }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;

        /// <summary>Turning it off calls OnDisable, turning it back on OnEnable.</summary>
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; Engine.Refresh(this); }
        }

        public bool isActiveAndEnabled => running;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        public Vector3 localPosition { get => localPos; set => localPos = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value.Normalized(); }
        public Vector3 localScale { get => localScl; set => localScl = value; }

        public Transform parent => parentT;
        public Transform root { get { var t = this; while (!(t.parentT is null)) t = t.parentT; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Enumerates a copy of the child list, so children that are reparented or destroyed during
        /// a foreach are still all visited. Unity's enumerator reads the live child list by index,
        /// so changing it mid-loop can skip or repeat children there.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        Matrix4x4 LocalMatrix => Matrix4x4.TRS(localPos, localRot, localScl);
        public Matrix4x4 localToWorldMatrix => parentT is null ? LocalMatrix : parentT.localToWorldMatrix * LocalMatrix;
        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                var m = Matrix4x4.Scale(Inv(localScl)) * Matrix4x4.Rotate(Quaternion.Inverse(localRot)) * Matrix4x4.Translate(-localPos);
                return parentT is null ? m : m * parentT.worldToLocalMatrix;
            }
        }

        public Vector3 position
        {
            get => parentT is null ? localPos : parentT.localToWorldMatrix.MultiplyPoint3x4(localPos);
            set => localPos = parentT is null ? value : parentT.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentT is null ? localRot : parentT.rotation * localRot;
            set => localRotation = parentT is null ? value : Quaternion.Inverse(parentT.rotation) * value;
        }

        /// <summary>
        /// The component-wise product of the local scales, with rotations ignored. Unity derives
        /// lossyScale from the world matrix, so the two differ when a rotated child sits under a
        /// parent scaled non-uniformly.
        /// </summary>
        public Vector3 lossyScale => parentT is null ? localScl : Vector3.Scale(parentT.lossyScale, localScl);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentT)) return;
            // a transform can't go under itself or its own children
            if (!(parent is null) && parent.IsChildOf(this)) return;
            Attach(parent, worldPositionStays);
            Engine.RefreshTree(gameObject);
        }

        // Moves under parent without waking or sleeping anything.
        internal void Attach(Transform parent, bool worldPositionStays)
        {
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            parentT?.children.Remove(this);
            parentT = parent;
            if (!(parent is null)) { parent.children.Add(this); gameObject.assetRoot = false; }
            if (!worldPositionStays) return;
            position = p;
            rotation = r;
            localScl = parent is null ? s : Vector3.Scale(s, Inv(parent.lossyScale));
        }

        internal void Detach() { parentT?.children.Remove(this); parentT = null; }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; !(t is null); t = t.parentT) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        /// <summary>A direct child by name, or a path of names joined by "/".</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.Find(c => c.gameObject.name == part);
                if (t is null) return null;
            }
            return t;
        }

        static Vector3 Inv(Vector3 s) => new Vector3(s.x != 0f ? 1f / s.x : 0f, s.y != 0f ? 1f / s.y : 0f, s.z != 0f ? 1f / s.z : 0f);
    }

    /// <summary>Anchors and offsets kept as data.</summary>
    public class RectTransform : Transform
    {
        /// <summary>
        /// Anchors and offsets are only stored here, and setting them moves and sizes nothing.
        /// Unity's RectTransform recomputes its rect and local position from them.
        /// </summary>
        [field: SerializeField] public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        [field: SerializeField] public Vector2 offsetMin { get; set; }
        [field: SerializeField] public Vector2 offsetMax { get; set; }
    }

    public class Time
    {
        /// <summary>
        /// All of these clocks can be set here, and Engine.Step overwrites them every frame. In
        /// Unity, fixedDeltaTime is the only one of them that can be set.
        /// </summary>
        public static float deltaTime { get; set; } = 0.02f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedTime { get; set; }
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static float time { get; set; }
        public static float unscaledTime { get; set; }
    }

    public class TrackedReference
    {
        /// <summary>
        /// Plain reference identity. Unity's TrackedReference compares the native pointers it
        /// wraps, so there a wrapper whose pointer is gone equals null, but here it does not.
        /// </summary>
        public static bool operator ==(TrackedReference x, TrackedReference y) => ReferenceEquals(x, y);
        public static bool operator !=(TrackedReference x, TrackedReference y) => !ReferenceEquals(x, y);
        public static implicit operator bool(TrackedReference exists) => !(exists is null);
    }

    /// <summary>Stand-in only: the engine loop and prefab assets the host and the stand-in drive.</summary>
    public static class Engine
    {
        internal enum Msg { Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy }

        // the GameObject whose component is being constructed (Component's constructor reads it)
        internal static GameObject creating;
        static double clock;
        // components with a Start or update message, by execution order, then creation
        static readonly List<Component> scripted = new List<Component>();
        static readonly List<(Object obj, double due)> doomed = new List<(Object, double)>();
        static readonly Dictionary<Type, MethodInfo[]> messages = new Dictionary<Type, MethodInfo[]>();
        static readonly Dictionary<Type, FieldInfo[]> serialized = new Dictionary<Type, FieldInfo[]>();

        /// <summary>One frame: a fixed step (FixedUpdate), then Start, Update, LateUpdate, the
        /// cameras' render callbacks, then the destroys that are due.</summary>
        public static void Step()
        {
            // Exactly one fixed step runs per frame, deltaTime equals fixedDeltaTime, and every
            // clock, realtimeSinceStartup included, gets the same simulated time. Unity can run
            // zero or several FixedUpdates per frame and reads realtimeSinceStartup from the wall
            // clock.
            clock += Time.fixedDeltaTime;
            Time.time = Time.fixedTime = Time.unscaledTime = Time.realtimeSinceStartup = (float)clock;
            Time.deltaTime = Time.fixedDeltaTime;
            Pass(Msg.FixedUpdate);
            Pass(Msg.Start);
            Pass(Msg.Update);
            Pass(Msg.LateUpdate);
            Camera.Render();
            // Destroys that are due run after the render callbacks. Unity does delayed destruction
            // after the current Update loop but before rendering, so render code here still sees
            // objects destroyed during Update.
            var due = doomed.FindAll(d => d.due <= clock + 1e-6);
            doomed.RemoveAll(d => d.due <= clock + 1e-6);
            foreach (var d in due) DestroyNow(d.obj);
            Time.frameCount++;
        }

        /// <summary>A new dormant prefab asset root: nothing under it wakes or updates.</summary>
        public static GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            go.assetRoot = true;
            return go;
        }

        /// <summary>A copy of original's hierarchy, as a dormant prefab asset or as a live scene object.</summary>
        public static GameObject Clone(GameObject original, bool asPrefab) => Clone(original, asPrefab, null, false, null, out _);

        /// <summary>
        /// A live copy of prefab at position and rotation, filled in by fill before anything on it
        /// wakes; then it takes the prefab's activeSelf.
        /// </summary>
        internal static GameObject Spawn(GameObject prefab, Vector3 position, Quaternion rotation, Action<GameObject> fill)
        {
            bool wasActive = prefab.activeSelf;
            // The copy keeps activeSelf: an inactive copy is placed and filled in before Awake.
            prefab.SetActive(false);
            GameObject go;
            try { go = Object.Instantiate(prefab); }
            finally { prefab.SetActive(wasActive); }
            go.transform.SetPositionAndRotation(position, rotation);
            fill(go);
            go.SetActive(wasActive);
            return go;
        }

        internal static T Copy<T>(T original, Transform parent, bool worldPositionStays, (Vector3, Quaternion)? pose) where T : Object
        {
            // A null or destroyed original gives null here, while Unity's Instantiate throws an
            // ArgumentException for it.
            if (!original) return null;
            var go = original as GameObject ?? (original as Component)?.gameObject;
            if (go is null) return (T)original.CopyAsset();
            Clone(go, false, parent, worldPositionStays, pose, out var map);
            return (T)map[original];
        }

        static GameObject Clone(GameObject original, bool asPrefab, Transform parent, bool worldPositionStays,
            (Vector3 position, Quaternion rotation)? pose, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            if (!original) return null;
            var pairs = new List<(Component from, Component to)>();
            var root = CopyTree(original, null, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map, 0);
            root.name = original.name + "(Clone)";
            root.assetRoot = asPrefab;
            // At the root (or keeping its world place) the copy stands where the original stands in
            // the world; under a parent without worldPositionStays it keeps the original's local place.
            Transform t = root.transform, o = original.transform;
            if (parent is null || worldPositionStays) { t.localPosition = o.position; t.localRotation = o.rotation; }
            if (!(parent is null)) t.Attach(parent, worldPositionStays);
            if (pose.HasValue) t.SetPositionAndRotation(pose.Value.position, pose.Value.rotation);
            RefreshTree(root);
            return root;
        }

        // New objects and components of the same types, linked like the original; nothing wakes.
        static GameObject CopyTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var dst = GameObject.Raw(src.name, src.transform.GetType());
            dst.active = src.activeSelf;
            dst.layer = src.layer;
            Transform s = src.transform, d = dst.transform;
            d.localPosition = s.localPosition;
            d.localRotation = s.localRotation;
            d.localScale = s.localScale;
            if (!(parent is null)) { d.parentT = parent; parent.children.Add(d); }
            map[src] = dst;
            map[s] = d;
            pairs.Add((s, d));
            foreach (var c in src.components)
            {
                if (c is Transform) continue;
                var k = Create(c.GetType(), dst);
                dst.components.Add(k);
                if (c is Behaviour b) ((Behaviour)k).enabledFlag = b.enabledFlag;
                Enlist(k);
                map[c] = k;
                pairs.Add((c, k));
            }
            foreach (var child in s.children) CopyTree(child.gameObject, d, map, pairs);
            return dst;
        }

        // Copies the serialized fields as Unity's serialization does.
        static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in SerializedFields(from.GetType()))
                if (CopyValue(f.GetValue(from), f.FieldType, map, depth, out var v)) f.SetValue(to, v);
        }

        static FieldInfo[] SerializedFields(Type type)
        {
            if (serialized.TryGetValue(type, out var found)) return found;
            var list = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false))) list.Add(f);
            return serialized[type] = list.ToArray();
        }

        // False for a value that isn't copied (the copy keeps its own initializer value).
        static bool CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth, out object result)
        {
            result = value;
            if (type.IsPrimitive || type.IsEnum || type == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (value is Object o && map.TryGetValue(o, out var inside)) result = inside;
                return true;
            }
            if (type.IsValueType)
            {
                if (value == null) return true;  // an empty Nullable
                // a boxed copy, with its inner references re-pointed
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive && CopyValue(f.GetValue(value), f.FieldType, map, depth, out var inner)) f.SetValue(value, inner);
                return true;
            }
            bool list = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
            bool plain = type.IsClass && !type.IsAbstract && (type.Attributes & TypeAttributes.Serializable) != 0
                && !typeof(Delegate).IsAssignableFrom(type) && !(type.Namespace ?? "").StartsWith("System");
            if (!(type.IsArray && type.GetArrayRank() == 1) && !list && !plain) return false;
            if (value == null) return true;
            if (type.IsArray)
            {
                var from = (Array)value;
                var element = type.GetElementType();
                var to = Array.CreateInstance(element, from.Length);
                for (int i = 0; i < from.Length; i++) to.SetValue(CopyValue(from.GetValue(i), element, map, depth, out var e) ? e : from.GetValue(i), i);
                result = to;
            }
            else if (list)
            {
                var element = type.GetGenericArguments()[0];
                var to = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)value) to.Add(CopyValue(item, element, map, depth, out var e) ? e : item);
                result = to;
            }
            else
            {
                // Unity stops nesting plain classes at depth 10
                if (depth >= 10) return false;
                object copy;
                try { copy = Activator.CreateInstance(type, true); }
                catch (MissingMethodException) { copy = FormatterServices.GetUninitializedObject(type); }
                CopyFields(value, copy, map, depth + 1);
                result = copy;
            }
            return true;
        }

        internal static Component Create(Type type, GameObject owner)
        {
            var outer = creating;
            creating = owner;
            try { return (Component)Activator.CreateInstance(type, true); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { creating = outer; }
        }

        internal static void Enlist(Component c)
        {
            var m = Messages(c.GetType());
            if (m[(int)Msg.Start] == null && m[(int)Msg.FixedUpdate] == null && m[(int)Msg.Update] == null && m[(int)Msg.LateUpdate] == null) return;
            c.order = c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int i = scripted.Count;
            while (i > 0 && scripted[i - 1].order > c.order) i--;
            scripted.Insert(i, c);
        }

        // The messages found on the class and its bases, any visibility, the nearest first.
        static MethodInfo[] Messages(Type type)
        {
            if (messages.TryGetValue(type, out var found)) return found;
            var names = Enum.GetNames(typeof(Msg));
            var m = new MethodInfo[names.Length];
            for (int i = 0; i < names.Length; i++)
                for (var t = type; t != null && t != typeof(Object) && m[i] == null; t = t.BaseType)
                    m[i] = t.GetMethod(names[i], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
            return messages[type] = m;
        }

        internal static void Send(Object target, Msg msg)
        {
            var m = Messages(target.GetType())[(int)msg];
            if (m == null) return;
            // A message is matched by name and an empty parameter list, whatever it returns. A
            // Start that returns IEnumerator is therefore just called here and its enumerator
            // dropped, where Unity would run it as a coroutine.
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        // An exception in a message or callback is printed ("[Error  :source] what: exception")
        // and the caller goes on, as in Unity.
        internal static void Report(Exception e, string source = " Unity Log", string what = null) =>
            Console.Error.WriteLine("[Error  :" + source + "] " + (what != null ? what + ": " : "") + e);

        /// <summary>Runs action, reporting an exception; false when it threw.</summary>
        internal static bool Guard(Action action, string source = " Unity Log", string what = null)
        {
            try { action(); return true; }
            catch (Exception e) { Report(e, source, what); return false; }
        }

        /// <summary>Calls each handler of a multicast delegate through Guard, so one that throws
        /// does not stop the others.</summary>
        internal static void GuardEach<T>(T handlers, Action<T> call, string source, string what) where T : Delegate
        {
            if (handlers == null) return;
            foreach (T h in handlers.GetInvocationList()) Guard(() => call(h), source, what);
        }

        static void Pass(Msg msg)
        {
            foreach (var c in scripted.ToArray())
            {
                if (!c.running || (msg != Msg.Start && Messages(c.GetType())[(int)msg] == null)) continue;
                // Start comes before the first update of any kind.
                if (!c.started) { c.started = true; Send(c, Msg.Start); if (!c.running) continue; }
                if (msg != Msg.Start) Send(c, msg);
            }
        }

        /// <summary>Wakes (Awake), enables (OnEnable) or disables (OnDisable) c to match its object and
        /// its enabled flag.</summary>
        internal static void Refresh(Component c)
        {
            if (c.destroyed) return;
            bool live = c.gameObject.activeInHierarchy;
            if (live && !c.awoken)
            {
                c.awoken = true;
                Send(c, Msg.Awake);
                if (c.destroyed) return;
                live = c.gameObject.activeInHierarchy;
            }
            bool run = live && (!(c is Behaviour b) || b.enabledFlag);
            if (run == c.running) return;
            c.running = run;
            Send(c, run ? Msg.OnEnable : Msg.OnDisable);
        }

        internal static void RefreshTree(GameObject go)
        {
            var all = new List<Component>();
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) all.AddRange(t.gameObject.components);
            foreach (var c in all) Refresh(c);
        }

        internal static void DestroyLater(Object obj, float delay)
        {
            if (obj) doomed.Add((obj, clock + Math.Max(0f, delay)));
        }

        internal static void DestroyNow(Object obj)
        {
            if (!obj) return;
            switch (obj)
            {
                case GameObject go:
                    if (go.dying) return;
                    var tree = go.GetComponentsInChildren<Transform>(true);
                    foreach (var t in tree) t.gameObject.dying = true;
                    go.transform.Detach();
                    foreach (var t in tree)
                        foreach (var c in t.gameObject.components.ToArray()) Stop(c);
                    foreach (var t in tree)
                        foreach (var c in t.gameObject.components.ToArray()) End(c);
                    foreach (var t in tree) t.gameObject.destroyed = true;
                    break;
                // Nothing is logged here, whereas Unity logs an error when asked to destroy a
                // Transform.
                case Transform _:
                    break;  // Unity refuses: a Transform goes with its object
                case Component c:
                    Stop(c);
                    End(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    Send(obj, Msg.OnDisable);
                    Send(obj, Msg.OnDestroy);
                    obj.destroyed = true;
                    break;
            }
        }

        static void Stop(Component c)
        {
            if (!c.running) return;
            c.running = false;
            Send(c, Msg.OnDisable);
        }

        static void End(Component c)
        {
            if (c.destroyed) return;
            if (c.awoken) Send(c, Msg.OnDestroy);
            c.destroyed = true;
            scripted.Remove(c);
        }
    }
}
