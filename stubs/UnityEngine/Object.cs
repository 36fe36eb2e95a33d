// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform and
// MonoBehaviour, with Unity's rules (a destroyed object equals null, Instantiate clones a whole
// tree and wakes the clones, Update/OnGUI/Awake/OnDestroy found by name), and Engine, which runs
// the frames that Unity's player loop would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        public virtual string name { get; set; }

        static bool Dead(Object o) => (object)o == null || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = Instantiate(original, null, false);
            var t = copy is GameObject g ? g.transform : ((Component)(Object)copy).transform;
            t.position = position;
            t.rotation = rotation;
            return copy;
        }

        // Clones the original's whole tree: fields are copied as Unity serialises them (values,
        // lists and [Serializable] classes), references into the tree point at the clones, other
        // state stays as the new object's constructor made it.
        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object
        {
            var root = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<object, object>();
            MakeClones(root, map);
            foreach (var pair in map) CopyFields(pair.Key, pair.Value, map);
            var clone = (GameObject)map[root];
            clone.transform.m_parent = null;
            foreach (var g in map.Values.OfType<GameObject>()) g.m_prefab = false;
            if (parent != null) clone.transform.SetParent(parent, instantiateInWorldSpace);
            foreach (var c in map.Values.OfType<Component>().ToList()) Engine.Wake(c);
            return (T)map[original];
        }

        static void MakeClones(GameObject go, Dictionary<object, object> map)
        {
            map[go] = new GameObject();
            foreach (var c in go.m_components) map[c] = Activator.CreateInstance(c.GetType(), true);
            foreach (var child in go.transform.m_children) MakeClones(child.gameObject, map);
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var type = from.GetType(); type != typeof(object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(from);
                    var ft = f.FieldType;
                    if (ft.IsValueType || ft == typeof(string)) f.SetValue(to, v);
                    else if (v is Object o) f.SetValue(to, map.TryGetValue(o, out var m) ? m : o);
                    else if (v is IList list && (ft.IsArray || ft.IsGenericType && ft.GetGenericTypeDefinition() == typeof(List<>)))
                    {
                        var items = list.Cast<object>().Select(x => x != null && map.TryGetValue(x, out var m) ? m : x).ToList();
                        var copy = ft.IsArray ? (IList)Array.CreateInstance(ft.GetElementType(), items.Count) : (IList)Activator.CreateInstance(ft);
                        for (int i = 0; i < items.Count; i++) { if (ft.IsArray) copy[i] = items[i]; else copy.Add(items[i]); }
                        f.SetValue(to, copy);
                    }
                    else if (v != null && ft.IsDefined(typeof(SerializableAttribute), false))
                        f.SetValue(to, typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null));
                }
        }

        /// <summary>
        /// Destruction happens at once here, while Unity delays Destroy until the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.m_children.ToList()) Destroy(child.gameObject);
                foreach (var c in go.m_components.ToList()) Destroy(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour mb) { Engine.Call(mb, "OnDestroy"); Engine.m_behaviours.Remove(mb); }
                if (!(comp is Transform)) comp.gameObject.m_components.Remove(comp);
            }
            obj.m_destroyed = true;
        }
    }

    public class GameObject : Object
    {
        internal List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        /// <summary>An asset: its components neither wake nor run until it is instantiated.</summary>
        public bool m_prefab;
        public Transform transform;

        internal GameObject() { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
        }

        public bool activeSelf => m_active;
        /// <summary>
        /// Only the flag changes, and no OnEnable or OnDisable runs as it would in Unity.
        /// </summary>
        public void SetActive(bool value) => m_active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            if (!m_prefab) Engine.Wake(c);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !m_active) return new T[0];
            return m_components.OfType<T>().Concat(transform.m_children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class CapsuleCollider : Component
    {
        public float radius = 0.5f;
    }

    public class Transform : Component
    {
        internal Transform m_parent;
        internal List<Transform> m_children = new List<Transform>();
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => m_parent;
        public Vector3 forward => rotation * Vector3.forward;

        /// <summary>
        /// worldPositionStays is ignored, and positions are not relative to the parent, so moving a
        /// parent does not carry its children as in Unity.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, anchoredPosition, sizeDelta = new Vector2(100f, 30f);
        public Vector2 pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// The size comes from sizeDelta alone, while Unity also adds the anchors' share of the
        /// parent's size.
        /// </summary>
        public Rect rect => new Rect(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    /// <summary>
    /// Stand-in for Unity's player loop: wakes components and runs frames of Time.deltaTime
    /// seconds, each calling every live MonoBehaviour's Update and then its OnGUI once for each
    /// input event, then for Layout and Repaint.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> m_behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(MonoBehaviour mb, string method)
        {
            var key = (mb.GetType(), method);
            if (!s_methods.TryGetValue(key, out var m))
            {
                for (var t = key.Item1; m == null && t != null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = m;
            }
            m?.Invoke(mb, null);
        }

        internal static void Wake(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            m_behaviours.Add(mb);
            // Awake runs at once even on an inactive GameObject, while Unity waits until the
            // object is activated.
            Call(mb, "Awake");
        }

        /// <summary>One frame: Update everywhere, then an OnGUI pass per input event, Layout and Repaint.</summary>
        public static void Frame(params Event[] input)
        {
            Time.time += Time.deltaTime;
            // Unity's Start, LateUpdate and FixedUpdate are never called.
            Run("Update");
            foreach (var e in input.Append(new Event { type = EventType.Layout }).Append(new Event { type = EventType.Repaint }))
            {
                GUI.Begin(e);
                Run("OnGUI");
            }
        }

        static void Run(string method)
        {
            foreach (var mb in m_behaviours.ToList())
                if (mb != null && mb.enabled && mb.gameObject.m_active) Call(mb, method);
        }
    }
}
