// Stand-in for the Unity engine (UnityEngine): Object, GameObject, Component, Transform, Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine;

public enum Space { Self = 1 }

public class Object
{
    internal int m_state;       // 0 alive, 1 being destroyed, 2 destroyed
    internal string m_name = "";

    public string name
    {
        get => this is Component c ? c.m_go?.m_name : m_name;
        set { if (this is Component c) c.m_go.m_name = value; else m_name = value; }
    }

    // A destroyed object equals null, as in Unity
    static bool Alive(Object o) => (object)o != null && o.m_state < 2;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b) =>
        (object)a == null ? !Alive(b) : (object)b == null ? !Alive(a) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object x ? this == x : o == null && !Alive(this);
    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

    // Destroy at the end of the frame (or after t seconds)
    public static void Destroy(Object obj, float t = 0f) { if (obj) Engine.QueueDestroy(obj, Time.time + t); }
    public static void DestroyImmediate(Object obj) { if (obj) Kill(obj); }

    public static void DontDestroyOnLoad(Object target)
    {
        // A Component target is ignored here, whereas Unity applies DontDestroyOnLoad to that
        // component's GameObject.
        if (target is GameObject go && go.transform.m_parent == null) go.m_keep = true;
    }

    public static T[] FindObjectsOfType<T>() where T : Object => Engine.Scene().OfType<T>().ToArray();

    internal static void Kill(Object o)
    {
        if (o.m_state != 0) return;
        o.m_state = 1;
        if (o is GameObject go)
        {
            // OnDestroy runs while the object is still alive
            foreach (var c in go.m_comps.ToArray()) CallOnDestroy(c);
            foreach (var ch in go.transform.m_children.ToArray()) Kill(ch.gameObject);
            go.transform.m_parent?.m_children.Remove(go.transform);
            foreach (var c in go.m_comps) c.m_state = 2;
            GameObject.All.Remove(go);
        }
        else if (o is Component c)
        {
            // A Transform is removed here like any other component, whereas Unity refuses to
            // destroy a Transform.
            CallOnDestroy(c);
            c.m_go.m_comps.Remove(c);
        }
        o.m_state = 2;
    }

    static void CallOnDestroy(Component c)
    {
        if (c is MonoBehaviour && c.m_awoken) Engine.Send(c, "OnDestroy");
    }

    public static T Instantiate<T>(T original) where T : Object => Clone(original, null, null);
    // Under a parent the copy keeps its local pose
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Clone(original, parent, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Clone(original, null, (position, rotation));

    // Copies the hierarchy; references into it point at the copy
    static T Clone<T>(T original, Transform parent, (Vector3 pos, Quaternion rot)? pose) where T : Object
    {
        var src = original as GameObject ?? (original as Component).gameObject;
        var map = new Dictionary<object, object>(new RefEq());
        MapTree(src, map);
        foreach (var pair in map.ToArray())
            if (pair.Key is Component c) CopyInto(c, pair.Value, typeof(Component), map);

        var root = (GameObject)map[src];
        root.m_name = src.m_name + "(Clone)";
        var t = root.transform;
        t.m_parent = null;      // the copied field still names the original's parent
        // worldPositionStays is never read, so under a parent the copy keeps the original's local
        // pose; in Unity, true keeps the original's world pose instead.
        t.Attach(parent);
        if (pose is { } p) t.SetPositionAndRotation(p.pos, p.rot);
        else if (parent == null) t.SetPositionAndRotation(src.transform.position, src.transform.rotation);
        if (root.activeInHierarchy) Engine.AwakeTree(root);
        return original is GameObject ? (T)(Object)root : (T)map[original];
    }

    static void MapTree(GameObject src, Dictionary<object, object> map)
    {
        var go = new GameObject(src.m_name) { m_active = src.m_active, layer = src.layer };
        map[src] = go;
        foreach (var c in src.m_comps)
        {
            if (c is Transform) { map[c] = go.transform; continue; }
            var copy = (Component)RuntimeHelpers.GetUninitializedObject(c.GetType());
            copy.m_go = go;
            go.m_comps.Add(copy);
            map[c] = copy;
        }
        foreach (var ch in src.transform.m_children) MapTree(ch.gameObject, map);
    }

    const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

    static void CopyInto(object src, object dst, Type stop, Dictionary<object, object> map)
    {
        // Copies every instance field, private and non-serialized ones included, whereas Unity's
        // Instantiate copies only the fields it serializes.
        for (var t = src.GetType(); t != stop && t != null; t = t.BaseType)
            foreach (var f in t.GetFields(Fields)) f.SetValue(dst, Copy(f.GetValue(src), map));
    }

    // Arrays, lists, structs and [Serializable] classes are copied deeply; the rest is shared
    static object Copy(object v, Dictionary<object, object> map)
    {
        if (v == null) return null;
        var t = v.GetType();
        if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
        if (v is Object) return map.TryGetValue(v, out var mapped) ? mapped : v;
        if (!t.IsValueType && map.TryGetValue(v, out var done)) return done;
        if (v is Array a)
        {
            var copy = (Array)a.Clone();
            map[v] = copy;
            for (var i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), map), i);
            return copy;
        }
        if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(t);
            map[v] = list;
            foreach (var e in (IList)v) list.Add(Copy(e, map));
            return list;
        }
        if (t.Namespace != null && t.Namespace.StartsWith("System")) return v;
        if (t.IsValueType)
        {
            CopyInto(v, v, typeof(ValueType), map);     // v is a fresh box of the field's value
            return v;
        }
        if (!t.IsSerializable) return v;
        var obj = RuntimeHelpers.GetUninitializedObject(t);
        map[v] = obj;
        CopyInto(v, obj, typeof(object), map);
        return obj;
    }

    sealed class RefEq : IEqualityComparer<object>
    {
        public new bool Equals(object a, object b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> All = new();
    internal readonly List<Component> m_comps = new();
    internal bool m_active = true, m_keep;
    public int layer;
    public Transform transform { get; }

    public GameObject(string name, params Type[] components)
    {
        m_name = name;
        transform = new Transform { m_go = this, m_awoken = true };
        m_comps.Add(transform);
        All.Add(this);
        foreach (var t in components) AddComponent(t);
    }

    public bool activeSelf => m_active;
    public bool activeInHierarchy => m_active && m_state < 2 && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_active == value) return;
        m_active = value;
        if (activeInHierarchy) Engine.AwakeTree(this);      // pending Awakes below run now
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        var c = (Component)Activator.CreateInstance(type, true);
        c.m_go = this;
        m_comps.Add(c);
        if (activeInHierarchy) Engine.Awake(c);
        return c;
    }

    public T GetComponent<T>()
    {
        foreach (var c in m_comps) if (c is T t) return t;
        return default;
    }

    public T[] GetComponentsInChildren<T>(bool includeInactive) => !includeInactive && !activeInHierarchy ? new T[0] :
        m_comps.OfType<T>().Concat(transform.m_children.SelectMany(c => c.m_go.GetComponentsInChildren<T>(includeInactive))).ToArray();
}

public class Component : Object
{
    // Engine bookkeeping, not copied by Instantiate
    internal GameObject m_go;
    internal bool m_awoken, m_started;

    public GameObject gameObject => m_go;
    public Transform transform => m_go.transform;
    public T GetComponent<T>() => m_go.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => m_go.GetComponentsInChildren<T>(includeInactive);
}

public class Behaviour : Component { }

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject
    {
        var so = (T)Activator.CreateInstance(typeof(T), true);
        Engine.Send(so, "Awake");
        return so;
    }
}

public class Transform : Component
{
    internal Transform m_parent;
    internal List<Transform> m_children = new();
    internal Vector3 m_pos;
    internal Quaternion m_rot = Quaternion.identity;
    internal Vector3 m_scale = Vector3.one;

    internal Transform() { }

    public Vector3 localPosition { get => m_pos; set => m_pos = value; }
    public Vector3 localScale { get => m_scale; set => m_scale = value; }
    public Vector3 position
    {
        get => m_parent != null ? m_parent.TransformPoint(m_pos) : m_pos;
        set => m_pos = m_parent != null ? m_parent.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get => m_parent != null ? m_parent.rotation * m_rot : m_rot;
        set => m_rot = m_parent != null ? Quaternion.Inverse(m_parent.rotation) * value : value;
    }
    public Vector3 lossyScale => m_parent != null ? Vector3.Scale(m_parent.lossyScale, m_scale) : m_scale;
    public Vector3 right => rotation * Vector3.right;
    public Vector3 forward => rotation * Vector3.forward;

    public Transform parent => m_parent;

    public Transform Find(string n) => m_children.FirstOrDefault(c => c.m_go.m_name == n);

    public Vector3 TransformPoint(Vector3 p)
    {
        var v = m_pos + m_rot * Vector3.Scale(m_scale, p);
        return m_parent != null ? m_parent.TransformPoint(v) : v;
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (m_parent != null) p = m_parent.InverseTransformPoint(p);
        var v = Quaternion.Inverse(m_rot) * (p - m_pos);
        return new Vector3(v.x / m_scale.x, v.y / m_scale.y, v.z / m_scale.z);
    }

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }

    // Relative to Space.Self
    public void Rotate(Vector3 axis, float angle, Space relativeTo) => m_rot *= Quaternion.AngleAxis(angle, axis);

    // Keeps the local pose, as with worldPositionStays false
    public void SetParent(Transform p, bool worldPositionStays)
    {
        var wasActive = m_go.activeInHierarchy;
        // The worldPositionStays flag is never read here; in Unity, true would change the local
        // pose so that the world pose stays the same.
        Attach(p);
        if (!wasActive && m_go.activeInHierarchy) Engine.AwakeTree(m_go);
    }

    internal void Attach(Transform p)
    {
        m_parent?.m_children.Remove(this);
        m_parent = p;
        p?.m_children.Add(this);
    }
}
