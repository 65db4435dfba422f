// Stands in for Unity's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour,
// ScriptableObject): objects live in memory, components are found by type, messages run from HostLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public class Object
{
    static int _nextId;
    static readonly List<WeakReference<Object>> All = new();
    internal int _id = ++_nextId;
    internal bool _destroyed;
    string _name = "";

    static int _pruneAt = 1024;

    public Object() => Track(this);

    static void Track(Object o)
    {
        All.Add(new WeakReference<Object>(o));
        if (All.Count <= _pruneAt) return;
        All.RemoveAll(w => !w.TryGetTarget(out _));
        _pruneAt = 2 * All.Count + 1024;
    }

    // Every object created and not yet destroyed or collected.
    internal static IEnumerable<Object> AllLive()
    {
        All.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed);
        return All.Select(w => w.TryGetTarget(out var o) ? o : null).Where(o => o is not null).ToList();
    }

    public string name
    {
        get => this is Component c && c.gameObject is not null ? c.gameObject.name : _name;
        set { if (this is Component c && c.gameObject is not null) c.gameObject.name = value; else _name = value; }
    }

    public int GetInstanceID() => _id;

    public override string ToString() => name;

    // A destroyed object compares equal to null, as in the engine.
    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
        return an || bn ? an && bn : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);

    public static implicit operator bool(Object o) => o != null;

    public override bool Equals(object other) => other is Object o ? this == o : other is null && this == null;

    public override int GetHashCode() => _id;

    public static void Destroy(Object obj) => Destroy(obj, 0f);

    public static void Destroy(Object obj, float t) => HostLoop.QueueDestroy(obj, t);

    public static void DestroyImmediate(Object obj) => HostLoop.DestroyNow(obj);

    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType(typeof(T), false).Cast<T>().ToArray();

    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        FindObjectsOfType(typeof(T), includeInactive).Cast<T>().ToArray();

    /// <summary>
    /// The sort mode is ignored here, so InstanceID gives the same order as None: the order of
    /// HostLoop.LiveGameObjects, each object followed by its components. Unity sorts by instance ID
    /// in that mode.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();

    public static Object[] FindObjectsOfType(Type type, bool includeInactive)
    {
        var found = new List<Object>();
        foreach (var go in HostLoop.LiveGameObjects)
        {
            if (!includeInactive && !go.activeInHierarchy) continue;
            if (type.IsInstanceOfType(go)) found.Add(go);
            found.AddRange(go._components.Where(type.IsInstanceOfType));
        }
        return found.ToArray();
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        return Copy(original, null, false, t => { t.position = position; t.rotation = rotation; });
    }

    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Copy(original, parent, worldPositionStays, null);

    static T Copy<T>(T original, Transform parent, bool worldPositionStays, Action<Transform> place) where T : Object
    {
        if (original is GameObject go) return (T)(Object)Clone(go, parent, worldPositionStays, place);
        if (original is Component c)
        {
            int index = c.gameObject._components.IndexOf(c);
            return (T)(Object)Clone(c.gameObject, parent, worldPositionStays, place)._components[index];
        }
        // An object that is neither a GameObject nor a Component, such as a ScriptableObject, is
        // copied field by field, so lists and other reference fields stay shared with the
        // original. The name is also kept as it is, whereas Unity copies serialized fields and
        // adds "(Clone)" to the name.
        var copy = (T)original.MemberwiseClone();
        copy._id = ++_nextId;
        Track(copy);
        return copy;
    }

    // Copies a GameObject with a memberwise copy of each component, then its children; runs Awake/OnEnable.
    static GameObject Clone(GameObject original, Transform parent, bool worldPositionStays, Action<Transform> place)
    {
        var copies = new List<Component>();
        GameObject copy = CloneTree(original, copies);
        copy.name = original.name + "(Clone)";
        if (parent is not null) copy.transform.SetParent(parent, worldPositionStays);
        place?.Invoke(copy.transform);
        foreach (var c in copies)
            if (c.gameObject.activeInHierarchy) HostLoop.Wake(c);
        return copy;
    }

    static GameObject CloneTree(GameObject original, List<Component> copies)
    {
        var copy = new GameObject(original.name) { layer = original.layer, _active = original._active };
        copy._components.Clear();
        foreach (var c in original._components)
        {
            // Each component copy is shallow, so a field that pointed at another object or
            // component in the original hierarchy still points there. Unity redirects such
            // references to the matching objects in the copy.
            var cc = (Component)c.MemberwiseClone();
            cc._id = ++_nextId;
            Track(cc);
            cc.gameObject = copy;
            cc._awoken = cc._started = false;
            if (cc is Transform t)
            {
                copy.transform = t;
                t._parent = null;
                t._children = new List<Transform>();
            }
            copy._components.Add(cc);
            copies.Add(cc);
        }
        foreach (var child in original.transform._children)
            CloneTree(child.gameObject, copies).transform.SetParent(copy.transform, false);
        return copy;
    }
}

public enum FindObjectsSortMode { None, InstanceID }

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new();
    internal bool _active = true;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform { gameObject = this };
        _components.Add(transform);
        HostLoop.Register(this);
    }

    public GameObject(string name, params Type[] components) : this(name)
    {
        foreach (var t in components) AddComponent(t);
    }

    public Transform transform { get; internal set; }

    public int layer { get; set; }

    public bool activeSelf => _active;

    public bool activeInHierarchy => _active && (transform._parent is null || transform._parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (value == _active) return;
        bool was = activeInHierarchy;
        _active = value;
        if (was != activeInHierarchy) HostLoop.ActivationChanged(this, !was);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type)) return UseTransform(type);
        var c = (Component)Activator.CreateInstance(type, true);
        c.gameObject = this;
        // What the engine adds along: UI needs a RectTransform, a particle system its renderer.
        if (c is EventSystems.UIBehaviour || c is Canvas) UseTransform(typeof(RectTransform));
        _components.Add(c);
        if (c is ParticleSystem && GetComponent<ParticleSystemRenderer>() is null) AddComponent(typeof(ParticleSystemRenderer));
        if (activeInHierarchy) HostLoop.Wake(c);
        return c;
    }

    // Swaps the Transform for one of the given kind (a RectTransform), keeping its values, parent and children.
    Transform UseTransform(Type type)
    {
        Transform old = transform;
        if (type.IsInstanceOfType(old)) return old;
        var t = (Transform)Activator.CreateInstance(type, true);
        t.gameObject = this;
        t.localPosition = old.localPosition;
        t.localRotation = old.localRotation;
        t.localScale = old.localScale;
        t._parent = old._parent;
        t._children = old._children;
        if (t._parent is not null) t._parent._children[t._parent._children.IndexOf(old)] = t;
        foreach (var child in t._children) child._parent = t;
        _components[_components.IndexOf(old)] = t;
        old._destroyed = true;
        return transform = t;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        // The primitive gets an empty Mesh, a Material with no shader and a plain Collider, whose
        // bounds are a point at the transform. Unity gives the shape's mesh, its default material
        // and a collider of the matching kind, such as a BoxCollider for a Cube.
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
        go.AddComponent<Collider>();
        return go;
    }

    public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

    public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

    public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

    public T GetComponentInChildren<T>(bool includeInactive) => Tree(includeInactive).OfType<T>().FirstOrDefault();

    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

    public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree(includeInactive).OfType<T>().ToArray();

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
    {
        result.Clear();
        result.AddRange(Tree(includeInactive).OfType<T>());
    }

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t is not null; t = t._parent)
            if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent<T>() is T found) return found;
        return default;
    }

    // Components of this object and its descendants, depth first.
    IEnumerable<Component> Tree(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        foreach (var c in _components) yield return c;
        foreach (var child in transform._children.ToArray())
            foreach (var c in child.gameObject.Tree(includeInactive)) yield return c;
    }
}

public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

public class Component : Object
{
    internal bool _awoken, _started;

    public GameObject gameObject { get; internal set; }

    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();

    public T[] GetComponents<T>() => gameObject.GetComponents<T>();

    public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();

    public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);

    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) =>
        gameObject.GetComponentsInChildren(includeInactive, result);

    public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    bool _enabled = true;

    public bool enabled
    {
        get => _enabled;
        set
        {
            if (value == _enabled) return;
            _enabled = value;
            if (_awoken && gameObject.activeInHierarchy) HostLoop.Send(this, value ? "OnEnable" : "OnDisable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => HostLoop.Start(this, routine);

    public void StopCoroutine(Coroutine routine)
    {
        if (routine is not null) routine._done = true;
    }

    public void Invoke(string methodName, float time) => StartCoroutine(InvokeLater(methodName, time));

    IEnumerator InvokeLater(string methodName, float time)
    {
        yield return new WaitForSeconds(time);
        HostLoop.Send(this, methodName);
    }
}

public class ScriptableObject : Object
{
    /// <summary>
    /// The instance is only constructed here and receives no Awake or OnEnable message, unlike
    /// Unity, which sends Awake to a new ScriptableObject.
    /// </summary>
    public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
}
