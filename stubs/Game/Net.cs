// Stand-in for the game's network session and scene, so that the plug-in runs here: a listen
// server with its world and world clock, the admin list, the save event, the prefabs, and the
// network view that gives an instantiated piece its networked object.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public class World
{
    public string m_name;
    public string m_seedName;
    public int m_seed;
}

public class ZNetPeer
{
    public Vector3 m_refPos;
    public string m_playerName;
    public bool m_ready;

    public bool IsReady() => m_ready;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    /// <summary>Raised when the world starts saving.</summary>
    public static event Action WorldSaveStarted;

    public bool m_isServer = true;
    private World m_world;
    private double m_netTime;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private HashSet<string> m_adminList = new HashSet<string>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Opens the world: its clock goes on from the saved time; admins come from adminlist.txt.</summary>
    internal void Open(World world, double savedTime)
    {
        m_world = world;
        m_netTime = savedTime;
        m_adminList = File.Exists("adminlist.txt")
            ? new HashSet<string>(File.ReadAllLines("adminlist.txt").Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")))
            : new HashSet<string>();
    }

    public bool IsServer() => m_isServer;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public List<ZNetPeer> GetPeers() => m_peers;
    public double GetTimeSeconds() => m_netTime;
    public World GetWorld() => m_world;

    private void Update() => m_netTime += Time.deltaTime;

    public void SaveWorld() => WorldSaveStarted?.Invoke();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab.name == name);

    /// <summary>Destroys the object and its networked object.</summary>
    public void Destroy(GameObject go)
    {
        ZDO zdo = go.GetComponent<ZNetView>()?.GetZDO();
        if (zdo != null && zdo.IsValid()) ZDOMan.instance.DestroyZDO(zdo);
        UnityEngine.Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    private ZDO m_zdo;

    /// <summary>Pieces made between these calls are ordinary networked objects here.</summary>
    public static void StartGhostInit() { }
    public static void FinishGhostInit() { }

    /// <summary>An instantiated object gets its networked object, with the prefab's name hash, place and rotation.</summary>
    private void Awake()
    {
        if (ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, gameObject.name.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
    }

    public ZDO GetZDO() => m_zdo;
}
