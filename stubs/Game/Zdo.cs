// Stand-in for the game's networked objects (ZDO) and their manager (ZDOMan), so that the plug-in
// runs here: objects with a prefab, a place and keyed values, filed by zone in sector lists, and
// the destroy message that removes them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private int _prefab;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private long _owner;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        _position = position;
    }

    /// <summary>Grows with every change of a value.</summary>
    public uint DataRevision { get; private set; }

    /// <summary>True while the object is registered with ZDOMan.</summary>
    public bool IsValid() => Registered;
    internal bool Registered;

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => _position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public void SetOwner(long uid) => _owner = uid;

    public void Set(string name, string value) => Put(name.GetStableHashCode(), value ?? "");
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value ?? "");
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public bool GetVec3(string name, out Vector3 value) => GetVec3(name.GetStableHashCode(), out value);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    public bool GetVec3(int hash, out Vector3 value)
    {
        bool found = _values.TryGetValue(hash, out object stored) && stored is Vector3;
        value = found ? (Vector3)stored : Vector3.zero;
        return found;
    }

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out object stored) && stored is T value ? value : defaultValue;

    private void Put(int hash, object value)
    {
        if (_values.TryGetValue(hash, out object stored) && Equals(stored, value)) return;
        _values[hash] = value;
        DataRevision++;
    }

    /// <summary>Writes the prefab, place and values, as a peer sends an object.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(_prefab);
        pkg.Write(_position);
        pkg.Write(_rotation);
        pkg.Write(_values.Count);
        foreach (KeyValuePair<int, object> pair in _values)
        {
            pkg.Write(pair.Key);
            switch (pair.Value)
            {
                case string text: pkg.Write(0); pkg.Write(text); break;
                case bool flag: pkg.Write(1); pkg.Write(flag ? 1 : 0); break;
                case float number: pkg.Write(2); pkg.Write(number); break;
                case Vector3 vector: pkg.Write(3); pkg.Write(vector); break;
                case byte[] bytes: pkg.Write(4); pkg.Write(bytes); break;
            }
        }
    }

    /// <summary>Reads what Serialize wrote into this object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        _prefab = pkg.ReadInt();
        _position = pkg.ReadVector3();
        _rotation = pkg.ReadQuaternion();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            int hash = pkg.ReadInt();
            switch (pkg.ReadInt())
            {
                case 0: Put(hash, pkg.ReadString()); break;
                case 1: Put(hash, pkg.ReadInt() != 0); break;
                case 2: Put(hash, pkg.ReadSingle()); break;
                case 3: Put(hash, pkg.ReadVector3()); break;
                case 4: Put(hash, pkg.ReadByteArray()); break;
            }
        }
    }
}

public class ZDOMan
{
    /// <summary>The world's zones are -Half..Half-1 on each axis; each has its sector list.</summary>
    internal const int Half = 80;
    internal const int Width = Half * 2;

    public static ZDOMan instance;
    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO>[] m_objectsBySector = new List<ZDO>[Width * Width];
    /// <summary>Portals by sector; this world has no portals, so it stays empty.</summary>
    private readonly Dictionary<ZoneSystem.SectorIndex, List<ZDO>> m_portalObjects = new Dictionary<ZoneSystem.SectorIndex, List<ZDO>>();
    private uint m_nextUid = 1;

    /// <summary>A new session; the objects of the previous one, if any, carry over as a saved world's do.</summary>
    public ZDOMan(long sessionID, ZDOMan previous = null)
    {
        s_sessionID = sessionID;
        instance = this;
        if (previous != null)
            foreach (ZDO zdo in previous.m_objectsByID.Values) Register(zdo);
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefab);
        zdo.SetOwner(s_sessionID);
        Register(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>An object that a peer sent arrives here: it is read with Deserialize and registered.</summary>
    public ZDO RPC_ZDOData(ZDOID id, ZPackage pkg)
    {
        var zdo = new ZDO(id, Vector3.zero);
        zdo.Deserialize(pkg);
        Register(zdo);
        return zdo;
    }

    /// <summary>Sends the destroy message for the object; it arrives at RPC_DestroyZDO.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        var pkg = new ZPackage();
        pkg.Write(1);
        pkg.Write(zdo.m_uid);
        pkg.SetPos(0);
        RPC_DestroyZDO(s_sessionID, pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_DestroyZDO(long sender, ZPackage pkg)
    {
        for (int count = pkg.ReadInt(); count > 0; count--)
            HandleDestroyedZDO(pkg.ReadZDOID());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.Remove(uid, out ZDO zdo)) return;
        zdo.Registered = false;
        Sector(ZoneSystem.GetZone(zdo.GetPosition())).Remove(zdo);
    }

    /// <summary>Walks part of the sector lists from index, adding the prefab's objects; true once the walk is complete.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (int end = System.Math.Min(index + 400, m_objectsBySector.Length); index < end; index++)
        {
            List<ZDO> sector = m_objectsBySector[index];
            if (sector == null) continue;
            foreach (ZDO zdo in sector)
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        }
        return index >= m_objectsBySector.Length;
    }

    private void Register(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.Registered = true;
        Sector(ZoneSystem.GetZone(zdo.GetPosition())).Add(zdo);
    }

    private List<ZDO> Sector(Vector2s zone)
    {
        int index = ZoneSystem.SectorToIndex(zone).Sector;
        return m_objectsBySector[index] ??= new List<ZDO>();
    }
}
