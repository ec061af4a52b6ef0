// Stand-in for the game's world: the networked object store (ZDOs and their typed data), the
// scene of prefabs, the terrain, the camera and wards. One world in one process; no network.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public struct ZDOID
{
    public long ID;
}

public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    public Vector3 m_position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    public long m_owner;
    public bool Persistent;
    public ObjectType Type;
    public bool Distant;

    public void SetPrefab(int hash) => _prefab = hash;
    public int GetPrefab() => _prefab;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public Quaternion GetRotation() => _rotation;

    public void Set(int key, float value) => ZDOExtraData.Of<float>.Set(m_uid, key, value);
    public void Set(int key, Vector3 value) => ZDOExtraData.Of<Vector3>.Set(m_uid, key, value);
    public void Set(int key, Quaternion value) => ZDOExtraData.Of<Quaternion>.Set(m_uid, key, value);
    public void Set(int key, int value, bool okForNotOwner = false) => ZDOExtraData.Of<int>.Set(m_uid, key, value);
    public void Set(int key, long value) => ZDOExtraData.Of<long>.Set(m_uid, key, value);
    public void Set(int key, string value) => ZDOExtraData.Of<string>.Set(m_uid, key, value);
    public void Set(int key, byte[] value) => ZDOExtraData.Of<byte[]>.Set(m_uid, key, value);
    public int GetInt(int key, int defaultValue = 0) => ZDOExtraData.Of<int>.Get(m_uid, key, defaultValue);
    public long GetLong(int key, long defaultValue = 0) => ZDOExtraData.Of<long>.Get(m_uid, key, defaultValue);
    public string GetString(int key, string defaultValue = "") => ZDOExtraData.Of<string>.Get(m_uid, key, defaultValue);
}

public sealed class ZDOMan
{
    public static readonly ZDOMan instance = new();
    private long _next;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID { ID = ++_next }, m_position = position };
        zdo.SetPrefab(prefabHash);
        return zdo;
    }
}

public sealed class ZDOConnection
{
}

/// <summary>The entries of one type of a ZDO's data.</summary>
public sealed class FastIterableKeyValues<TKey, TValue>
{
    private readonly List<KeyValuePair<TKey, TValue>> _entries;
    internal FastIterableKeyValues(IEnumerable<KeyValuePair<TKey, TValue>> entries) => _entries = entries.ToList();
    public int Count => _entries.Count;
    public KeyValuePair<TKey, TValue> this[int index] => _entries[index];
}

/// <summary>The ZDOs' typed data, kept apart from the ZDOs by their uid, one table a type.</summary>
public static class ZDOExtraData
{
    internal static class Of<T>
    {
        private static readonly Dictionary<long, Dictionary<int, T>> Table = new();

        public static void Set(ZDOID id, int key, T value)
        {
            if (!Table.TryGetValue(id.ID, out Dictionary<int, T> d))
                Table[id.ID] = d = new Dictionary<int, T>();
            d[key] = value;
        }

        public static T Get(ZDOID id, int key, T defaultValue) =>
            Table.TryGetValue(id.ID, out Dictionary<int, T> d) && d.TryGetValue(key, out T v) ? v : defaultValue;

        public static FastIterableKeyValues<int, T> All(ZDOID id) =>
            new(Table.TryGetValue(id.ID, out Dictionary<int, T> d) ? d : new Dictionary<int, T>());

        public static void Release(ZDOID id) => Table.Remove(id.ID);
    }

    public static void GetData(ZDOID id, ref FastIterableKeyValues<int, float> floats, ref FastIterableKeyValues<int, Vector3> vec3s,
        ref FastIterableKeyValues<int, Quaternion> quats, ref FastIterableKeyValues<int, int> ints, ref FastIterableKeyValues<int, long> longs,
        ref FastIterableKeyValues<int, string> strings, ref FastIterableKeyValues<int, byte[]> byteArrays, ref ZDOConnection connection)
    {
        floats = Of<float>.All(id);
        vec3s = Of<Vector3>.All(id);
        quats = Of<Quaternion>.All(id);
        ints = Of<int>.All(id);
        longs = Of<long>.All(id);
        strings = Of<string>.All(id);
        byteArrays = Of<byte[]>.All(id);
        connection = new ZDOConnection();
    }

    internal static void Release(ZDOID id)
    {
        Of<float>.Release(id);
        Of<Vector3>.Release(id);
        Of<Quaternion>.Release(id);
        Of<int>.Release(id);
        Of<long>.Release(id);
        Of<string>.Release(id);
        Of<byte[]>.Release(id);
    }
}

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_support = "support".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
}

public static class StringExtensionMethods
{
    /// <summary>A hash of the text that is the same in every run.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text)
                hash = (hash ^ c) * 16777619;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => go.name.Replace("(Clone)", "");
}

public readonly record struct GameVersion(int Major, int Minor, int Patch)
{
    public override string ToString() => $"{Major}.{Minor}.{Patch}";
}

public static class Version
{
    /// <summary>
    /// This is a fixed value, whatever build the real game is.
    /// </summary>
    public static GameVersion CurrentVersion { get; } = new(0, 221, 4);
}

/// <summary>A networked object: bound to its ZDO, a new one unless the scene created it from one.</summary>
public sealed class ZNetView : MonoBehaviour
{
    internal static ZDO s_initZDO;
    public bool m_persistent = true;
    public ZDO.ObjectType m_type;
    public bool m_distant;
    private ZDO _zdo;

    private void Awake()
    {
        _zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        s_initZDO = null;
        _zdo.SetRotation(transform.rotation);
    }

    public ZDO GetZDO() => _zdo;
    public bool IsValid() => _zdo != null;
    public void ClaimOwnership() => _zdo.m_owner = Player.m_localPlayer?.GetPlayerID() ?? 0;
    internal void ResetZDO() => _zdo = null;
}

public sealed class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> _prefabs = new();

    internal void AddPrefab(GameObject prefab) => _prefabs[prefab.name.GetStableHashCode()] = prefab;
    public GameObject GetPrefab(string name) => _prefabs.GetValueOrDefault(name.GetStableHashCode());

    public GameObject CreateObject(ZDO zdo)
    {
        if (!_prefabs.TryGetValue(zdo.GetPrefab(), out GameObject prefab))
            return null;
        ZNetView.s_initZDO = zdo;
        return Object.Instantiate(prefab, zdo.m_position, zdo.GetRotation());
    }

    /// <summary>The object goes, and its ZDO with it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid())
        {
            ZDOExtraData.Release(view.GetZDO().m_uid);
            view.ResetZDO();
        }
        Object.Destroy(go);
    }
}

/// <summary>The terrain: a height plus a slope in x and in z.</summary>
public sealed class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_height;
    public float m_slopeX;
    public float m_slopeZ;

    public float GetGroundHeight(Vector3 p) => m_height + m_slopeX * p.x + m_slopeZ * p.z;
}

public sealed class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    private void Awake() => instance = this;
}

/// <summary>A ward: inside its radius only its owner has access.</summary>
public sealed class PrivateArea : MonoBehaviour
{
    private static readonly List<PrivateArea> All = new();
    public float m_radius = 32f;
    public long m_owner;

    private void Awake() => All.Add(this);
    private void OnDestroy() => All.Remove(this);

    /// <summary>
    /// The flash and wardCheck arguments are ignored here. In the game, flash makes the blocking
    /// ward show its shield.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !All.Any(a => a.m_owner != Player.m_localPlayer?.GetPlayerID() &&
            Vector3.Distance(new Vector3(a.transform.position.x, 0f, a.transform.position.z), new Vector3(point.x, 0f, point.z)) <= a.m_radius + radius);
}
