// Stand-in for the Unity engine's object model: objects, game objects, components, transforms,
// time and the frame loop. The engine itself is not on these machines; this runs the
// plug-in's code without graphics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    internal bool destroyed;
    public virtual string name { get; set; } = "";

    // As in Unity, a destroyed object compares equal to null; `?.` and `is null` see the reference.
    private static bool Dead(Object o) => o is null || o.destroyed;
    public static implicit operator bool(Object o) => !Dead(o);
    public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => ReferenceEquals(this, o);
    public override int GetHashCode() => base.GetHashCode();

    public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
    {
        GameObject go = Copy(original, null);
        go.transform.position = position;
        go.transform.rotation = rotation;
        return Wake(go);
    }

    public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
    {
        GameObject go = Copy(original, parent);
        if (worldPositionStays)
        {
            go.transform.position = original.transform.position;
            go.transform.rotation = original.transform.rotation;
        }
        return Wake(go);
    }

    private static GameObject Wake(GameObject go)
    {
        go.name += "(Clone)";
        if (go.activeInHierarchy)
            foreach (GameObject o in go.Tree(false).ToList())
                foreach (Component c in o.components.ToList())
                    Engine.Call(c, "Awake");
        return go;
    }

    private static GameObject Copy(GameObject src, Transform parent)
    {
        var go = new GameObject(src.name) { layer = src.layer, activeSelf = src.activeSelf };
        go.transform.SetParent(parent, false);
        go.transform.localPosition = src.transform.localPosition;
        go.transform.localRotation = src.transform.localRotation;
        go.transform.localScale = src.transform.localScale;
        foreach (Component c in src.components.Where(c => c is not Transform))
        {
            Component k = c.Clone();
            k.gameObject = go;
            go.components.Add(k);
        }
        foreach (Transform child in src.transform.children.ToList())
            Copy(child.gameObject, go.transform);
        return go;
    }

    /// <summary>
    /// Unlike Unity, which defers Destroy to the end of the frame, this destroys at once, so code
    /// later in the same frame already sees the object compare equal to null.
    /// </summary>
    public static void Destroy(Object o) => DestroyImmediate(o);

    public static void DestroyImmediate(Object o)
    {
        if (Dead(o))
            return;
        if (o is GameObject go)
        {
            foreach (GameObject g in go.Tree(true).Reverse().ToList())
            {
                foreach (Component c in g.components.ToList())
                    DestroyImmediate(c);
                g.destroyed = true;
                GameObject.All.Remove(g);
            }
            go.transform.SetParent(null, false);
        }
        else if (o is Component c)
        {
            // Unity calls OnDisable before OnDestroy, and calls OnDestroy only on objects that
            // were once active. This stub skips OnDisable and calls OnDestroy even when Awake
            // never ran.
            Engine.Call(c, "OnDestroy");
            c.gameObject.components.Remove(c);
            c.destroyed = true;
        }
        else
            o.destroyed = true;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> All = new();
    internal readonly List<Component> components = new();
    public int layer;
    public bool activeSelf { get; internal set; } = true;
    public Transform transform { get; }

    public GameObject(string name = "New Game Object")
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        components.Add(transform);
        All.Add(this);
    }

    public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
    /// <summary>
    /// Only the flag changes here. In Unity, activating an object also runs Awake on components
    /// that never woke and calls OnEnable or OnDisable.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component
    {
        T c = Activator.CreateInstance<T>();
        c.gameObject = this;
        components.Add(c);
        if (activeInHierarchy)
            Engine.Call(c, "Awake");
        return c;
    }

    // The object and its descendants; inactive branches only when asked for.
    internal IEnumerable<GameObject> Tree(bool includeInactive)
    {
        if (!includeInactive && !activeSelf)
            yield break;
        yield return this;
        foreach (Transform child in transform.children.ToList())
            foreach (GameObject g in child.gameObject.Tree(includeInactive))
                yield return g;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Tree(includeInactive).SelectMany(g => g.components.OfType<T>()).ToArray();

    public T GetComponentInParent<T>()
    {
        for (Transform t = transform; t is not null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is T c)
                return c;
        return default;
    }

    private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new();

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        if (!Primitives.TryGetValue(type, out Mesh mesh))
        {
            bool tall = type is PrimitiveType.Cylinder or PrimitiveType.Capsule;
            Primitives[type] = mesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, new Vector3(1f, tall ? 2f : 1f, 1f)) };
        }
        // Unity's CreatePrimitive also adds a collider that matches the shape. This stub adds only
        // the mesh filter and renderer, so raycasts never hit a primitive made here.
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>();
        return go;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    // What Instantiate copies of a component; a component holding data of its own copies that too.
    protected internal virtual Component Clone() => (Component)MemberwiseClone();

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    /// <summary>
    /// This is a plain field. In Unity, enabled is a property whose setter calls OnEnable or
    /// OnDisable.
    /// </summary>
    public bool enabled = true;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class Transform : Component, IEnumerable
{
    internal readonly List<Transform> children = new();
    private Transform _parent;
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent => _parent;

    public void SetParent(Transform p, bool worldPositionStays = true)
    {
        Vector3 pos = position;
        Quaternion rot = rotation;
        _parent?.children.Remove(this);
        _parent = p;
        p?.children.Add(this);
        if (worldPositionStays)
        {
            position = pos;
            rotation = rot;
        }
    }

    public Matrix4x4 localToWorldMatrix =>
        (_parent is null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(localPosition, localRotation, localScale);
    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

    public Vector3 position
    {
        get => _parent is null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
        set => localPosition = _parent is null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
    }

    public Quaternion rotation
    {
        get => _parent is null ? localRotation : _parent.rotation * localRotation;
        set => localRotation = _parent is null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 forward => rotation * Vector3.forward;

    public Transform Find(string path)
    {
        Transform t = this;
        foreach (string part in path.Split('/'))
            if ((t = t?.children.Find(c => c.name == part)) is null)
                return null;
        return t;
    }

    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
}

public static class Time
{
    public static float time { get; internal set; }
}

/// <summary>The host's frame loop.</summary>
public static class Engine
{
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

    // Runs a MonoBehaviour's message (Awake, Update, OnDestroy) if its class has one.
    internal static void Call(Component c, string message)
    {
        if (c is not MonoBehaviour)
            return;
        Type type = c.GetType();
        if (!Methods.TryGetValue((type, message), out MethodInfo m))
        {
            for (Type t = type; t is not null && m is null; t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            Methods[(type, message)] = m;
        }
        m?.Invoke(c, null);
    }

    /// <summary>One frame: time moves on and every enabled behaviour of an active object updates.</summary>
    public static void Frame(float dt)
    {
        Time.time += dt;
        Graphics.Draws.Clear();
        foreach (GameObject go in GameObject.All.ToList())
            if (go && go.activeInHierarchy)
                foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
                    if (b && b.enabled)
                        Call(b, "Update");
    }
}
