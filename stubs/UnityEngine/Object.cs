// Stand-in for Unity: the object model (Object with fake null, GameObject, Component, Transform, RectTransform, Behaviour, MonoBehaviour).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Only three of Unity's primitive shapes exist here; Sphere, Capsule and Plane are absent.
    /// </summary>
    public enum PrimitiveType { Cylinder = 2, Cube = 3, Quad = 5 }
    /// <summary>
    /// Unity also offers InstanceID sorting; None is the only mode here.
    /// </summary>
    public enum FindObjectsSortMode { None }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed;
        string objectName = "";
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) { bool x = a, y = b; return x || y ? ReferenceEquals(a, b) : true; }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
        public override int GetHashCode() => id;
        public static void Destroy(Object o) { if (o) EngineLoop.pending.Add(o); }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object =>
            EngineLoop.components.OfType<T>().Where(c => c && (inactive == FindObjectsInactive.Include || (c as Component).gameObject.activeInHierarchy)).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer;
        public Transform transform { get; internal set; }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        void Attach(Component c) { c.gameObject = this; components.Add(c); EngineLoop.components.Add(c); }
        public bool activeInHierarchy => active && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { if (active != value) EngineLoop.Transition(this, () => active = value); }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform)) { if (transform is not RectTransform) ReplaceTransform(new RectTransform()); return transform; }
            if (typeof(UI.Graphic).IsAssignableFrom(type) && transform is not RectTransform) ReplaceTransform(new RectTransform());
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy) EngineLoop.Awaken(b);
            return c;
        }
        void ReplaceTransform(Transform t)
        {
            Transform old = transform;
            t.gameObject = this; components[components.IndexOf(old)] = t; EngineLoop.components[EngineLoop.components.IndexOf(old)] = t;
            t.CopyFrom(old); old.destroyed = true; transform = t;
        }
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && c);
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            // Unity's CreatePrimitive adds a MeshFilter with the shape's mesh and a collider
            // fitted to the shape; here every type gets only a MeshRenderer with the default
            // material and a plain Collider.
            g.AddComponent<MeshRenderer>().sharedMaterial = Material.Default;
            g.AddComponent<Collider>();
            return g;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() { for (Transform t = transform; t is not null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t) { if (!includeInactive && !t.gameObject.activeInHierarchy) return; found.AddRange(t.gameObject.GetComponents<T>()); foreach (Transform c in t.children) Walk(c); }
            Walk(transform);
            return found.ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        internal Transform() { }
        internal void CopyFrom(Transform o)
        {
            lp = o.lp; lr = o.lr; ls = o.ls; parentTransform = o.parentTransform; children.AddRange(o.children); o.children.Clear();
            foreach (Transform c in children) c.parentTransform = this;
            if (parentTransform is not null) parentTransform.children[parentTransform.children.IndexOf(o)] = this;
        }
        public Transform parent { get => parentTransform; set => SetParent(value, true); }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => parentTransform is null ? lp : parentTransform.TransformPoint(lp); set => lp = parentTransform is null ? value : parentTransform.InverseTransformPoint(value); }
        public Quaternion rotation { get => parentTransform is null ? lr : parentTransform.rotation * lr; set => lr = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parentTransform is null ? ls : Vector3.Scale(parentTransform.lossyScale, ls);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 TransformPoint(Vector3 p) { Vector3 v = lp + lr * Vector3.Scale(ls, p); return parentTransform is null ? v : parentTransform.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(lr) * ((parentTransform is null ? p : parentTransform.InverseTransformPoint(p)) - lp);
            return new(ls.x != 0 ? v.x / ls.x : 0, ls.y != 0 ? v.y / ls.y : 0, ls.z != 0 ? v.z / ls.z : 0);
        }
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentTransform)) return;
            Vector3 wp = position, scale = lossyScale; Quaternion wr = rotation;
            EngineLoop.Transition(gameObject, () => { parentTransform?.children.Remove(this); parentTransform = p; p?.children.Add(this); });
            if (!worldPositionStays) return;
            position = wp; rotation = wr;
            Vector3 ps = p is null ? Vector3.one : p.lossyScale;
            ls = new(ps.x != 0 ? scale.x / ps.x : 0, ps.y != 0 ? scale.y / ps.y : 0, ps.z != 0 ? scale.z / ps.z : 0);
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t is not null; t = t.parent) if (ReferenceEquals(t, p)) return true; return false; }
        /// <summary>
        /// Unity moves a root object to the top of its scene's roots; here a root transform is left
        /// where it is.
        /// </summary>
        public void SetAsFirstSibling() { if (parentTransform is null) return; parentTransform.children.Remove(this); parentTransform.children.Insert(0, this); }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/')) { t = t.children.FirstOrDefault(c => c && c.name == part); if (t is null) return null; }
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        internal RectTransform() { }
        /// <summary>
        /// anchorMin, anchorMax and sizeDelta start at zero here, while a RectTransform that Unity
        /// creates starts anchored at (0.5, 0.5) with a 100 by 100 size; only the pivot default
        /// matches.
        /// </summary>
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta, pivot = new(.5f, .5f);
        /// <summary>
        /// Unlike in Unity, no RectTransform field here moves localPosition or position; the
        /// offsets only reshape sizeDelta and anchoredPosition.
        /// </summary>
        public Vector2 offsetMin { get => anchoredPosition - Vector2.Scale(sizeDelta, pivot); set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); } }
        public Vector2 offsetMax { get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot); set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); } }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set { if (on == value) return; on = value; if (this is MonoBehaviour b && b.awake && gameObject.activeInHierarchy) EngineLoop.Message(b, value ? EngineLoop.Msg.OnEnable : EngineLoop.Msg.OnDisable); }
        }
        public bool isActiveAndEnabled => on && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awake, started;
        internal int guiDepth;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner; internal IEnumerator routine; internal object wait; internal bool done; internal int frame;
    }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) => until = Time.realtimeSinceStartup + time;
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }
}
