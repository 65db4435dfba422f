// Stands in for the game's object layer: ZNetScene (the named prefabs made before, none for other names, and the live
// network views), ZNetView, ZDO (values by key), ZDOID, ZDOVars, ZPackage, StringExtensionMethods and Utils.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    private static GameObject s_prefabRoot;

    public List<GameObject> m_prefabs = new();
    private List<GameObject> m_nonNetViewPrefabs = new();
    private Dictionary<ZDO, ZNetView> m_instances = new();

    /// <summary>Takes in the prefabs made so far, the host's creature prefabs among them.</summary>
    public void Awake()
    {
        instance = this;
        if (s_prefabRoot != null)
            m_prefabs.AddRange(s_prefabRoot.transform.Cast<Transform>().Select(t => t.gameObject).Where(go => go.GetComponent<ZNetView>() != null));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        // The world's network objects (creatures, companions) go with it.
        foreach (var view in m_instances.Values.ToList()) if (view != null) Destroy(view.gameObject);
        if (instance == this) instance = null;
    }

    /// <summary>The prefab of that name among those made (the host's content and the item prefabs), or null.</summary>
    public GameObject GetPrefab(string name)
    {
        var found = m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(p => p != null && p.name == name);
        if (found != null) return found;
        found = MadePrefab(name);
        if (found != null) m_prefabs.Add(found);
        return found;
    }

    /// <summary>
    /// A prefab: kept under an inactive root so it never counts as live, with a view that does not initialise.
    /// A host makes its content this way before a world starts: creatures (with a Humanoid, AI and collider), sounds and effects.
    /// </summary>
    public static GameObject MakePrefab(string name)
    {
        if (s_prefabRoot == null)
        {
            s_prefabRoot = new GameObject("_Prefabs");
            s_prefabRoot.SetActive(false);
        }
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        bool was = ZNetView.m_forceDisableInit;
        ZNetView.m_forceDisableInit = true;
        try { go.AddComponent<ZNetView>(); }
        finally { ZNetView.m_forceDisableInit = was; }
        return go;
    }

    /// <summary>A prefab made earlier by that name, or null.</summary>
    internal static GameObject MadePrefab(string name) => s_prefabRoot?.transform.Find(name)?.gameObject;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        // The view leaves the network at once (it owns nothing more); the object goes at the end of the frame.
        if (view != null && view.GetZDO() != null) { m_instances.Remove(view.GetZDO()); view.ResetZDO(); }
        Object.Destroy(go);
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;

    private static uint s_nextId;
    private ZDO m_zdo;
    private bool m_loadedData;

    /// <summary>Gives the object its ZDO, unless initialisation is switched off: then the view leaves the object.</summary>
    public void Awake()
    {
        if (m_forceDisableInit) { Destroy(this); return; }
        m_zdo = new ZDO(new ZDOID(ZDOID.SessionID, ++s_nextId));
        m_loadedData = true;
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    internal void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid();
    public void SetLocalScale(Vector3 scale) => transform.localScale = scale;
}

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> m_values = new();

    public ZDO(ZDOID uid) => m_uid = uid;

    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out var v) && v is bool b ? b : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out var v) && v is int i ? i : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out var v) && v is string s ? s : defaultValue;
    public void Set(int hash, bool value) => m_values[hash] = value;
    public void Set(int hash, string value) => m_values[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => m_values[hash] = value;
}

public readonly struct ZDOID : System.IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    /// <summary>This session's user id, the first half of every id it hands out.</summary>
    public static readonly long SessionID = System.DateTime.UtcNow.Ticks & 0x7fffffff;

    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_sleeping = "sleeping".GetStableHashCode();
}

/// <summary>A byte buffer written and read in order.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(int data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data ?? "");
    public int ReadInt() => m_reader.ReadInt32();
    public string ReadString() => m_reader.ReadString();
    public byte[] GetArray() => m_stream.ToArray();
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (32-bit FNV-1a over the characters).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public static class Utils
{
    /// <summary>The object's name without the " (Clone)" suffix a copy gets.</summary>
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", System.StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).TrimEnd();
    }
}
