// Stand-in for Unity's object model (UnityEngine): Object, GameObject, Component, Behaviour, MonoBehaviour and
// Transform, with Instantiate copying a hierarchy the way Unity serializes it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Object
    {
        private string _name = "";
        internal bool destroyed;
        public HideFlags hideFlags;

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original, null, false);
            var t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var source = original is GameObject g ? g : ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            var copy = GameObject.CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component c) Copier.CopyFields(c, (Component)pair.Value, map);
            copy.transform.SetParent(parent, instantiateInWorldSpace);
            if (parent == null) { copy.transform.localPosition = source.transform.position; copy.transform.localRotation = source.transform.rotation; }
            copy.name = source.name + "(Clone)";
            copy.WakeUp();
            return (T)map[original];
        }

        public static void Destroy(Object o)
        {
            if (o == null) return;
            if (o is GameObject g) g.DestroyTree();
            else if (o is Component c) c.gameObject.RemoveComponent(c);
            else o.destroyed = true;
        }

        public static void DontDestroyOnLoad(Object o) { }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        private bool _active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
            AddComponent<Transform>();
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            _active = value;
            if (value) WakeUp();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (activeInHierarchy) c.Wake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);

        internal void RemoveComponent(Component c)
        {
            if (!Components.Remove(c)) return;
            c.destroyed = true;
            if (c.awake) Engine.Call(c, "OnDestroy");
        }

        /// <summary>Runs Awake on each component of the active hierarchy that has not had it.</summary>
        internal void WakeUp()
        {
            if (!activeInHierarchy) return;
            foreach (var c in Components.ToList()) c.Wake();
            foreach (var t in transform.Children.ToList()) t.gameObject.WakeUp();
        }

        internal void DestroyTree()
        {
            foreach (var t in transform.Children.ToList()) t.gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (var c in Components.ToList()) RemoveComponent(c);
            destroyed = true;
            Live.Remove(this);
        }

        internal static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { layer = src.layer, tag = src.tag, _active = src._active, hideFlags = src.hideFlags };
            map[src] = g;
            map[src.transform] = g.transform;
            foreach (var c in src.Components.Skip(1))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.gameObject = g;
                g.Components.Add(n);
                map[c] = n;
            }
            foreach (var child in src.transform.Children)
                CopyTree(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }
    }

    public class Component : Object
    {
        internal bool awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.Components.OfType<T>());
                foreach (var c in t.Children) Walk(c);
            }
            Walk(transform);
            return found.ToArray();
        }

        internal void Wake()
        {
            if (awake) return;
            awake = true;
            Engine.Call(this, "Awake");
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Transform : Component, IEnumerable
    {
        [NonSerialized] internal readonly List<Transform> Children = new();
        [NonSerialized] private Transform _parent;
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position; Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        internal Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null) { localPosition = value; return; }
                var s = _parent.lossyScale;
                var l = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                localPosition = new Vector3(l.x / s.x, l.y / s.y, l.z / s.z);
            }
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
    }

    /// <summary>Copies what Unity would serialize from one component to its copy, pointing references into the
    /// copied hierarchy at the copies.</summary>
    internal static class Copier
    {
        internal static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
            {
                bool engine = type.Namespace != null && type.Namespace.StartsWith("UnityEngine");
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (!engine && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    var v = f.GetValue(from);
                    if (v is Object o && o is not null && map.TryGetValue(o, out var mapped)) v = mapped;
                    f.SetValue(to, v);
                }
            }
        }
    }
}
