/*
 * Caches, per ZNet session, the ids of sign pieces carrying a location key and the zone-controller
 * ZDO of each zone. Sync clears everything whenever ZNet.instance changes. Walk sweeps all ZDOs
 * once per prefab hash, and also once for the zone-controller prefab when it is first learned.
 * Find and ZoneControllers read from this cache, and Add and Remove keep it current between
 * sweeps.
 */
namespace MerchantSignposts;

using System;
using System.Collections.Generic;

internal static class PieceIndex
{
    /// <summary>
    /// Prefab hashes already swept; later pieces of these prefabs must come through Add.
    /// </summary>
    private static readonly HashSet<int> Walked = new HashSet<int>();
    private static readonly HashSet<ZDOID> Pieces = new HashSet<ZDOID>();
    private static readonly Dictionary<Vector2s, ZDO> Controllers
        = new Dictionary<Vector2s, ZDO>();
    /// <summary>
    /// Reverse map from controller id to zone, used by Remove.
    /// </summary>
    private static readonly Dictionary<ZDOID, Vector2s> ControllerZones
        = new Dictionary<ZDOID, Vector2s>();
    private static ZNet _session;
    private static int _controllerHash;

    internal static int Walks { get; private set; }
    internal static int ZoneReads { get; private set; }
    internal static int Count => Pieces.Count;
    internal static int ControllerCount => Controllers.Count;

    private static void Sync()
    {
        if (ReferenceEquals(_session, ZNet.instance)) return;
        _session = ZNet.instance;
        Walked.Clear();
        Pieces.Clear();
        Controllers.Clear();
        ControllerZones.Clear();
        _controllerHash = 0;
        Walks = 0;
        ZoneReads = 0;
    }

    internal static void Add(ZDO zdo)
    {
        Sync();
        Pieces.Add(zdo.m_uid);
    }

    internal static void Remove(ZDOID id)
    {
        Pieces.Remove(id);
        if (!ControllerZones.TryGetValue(id, out Vector2s zone)) return;
        ControllerZones.Remove(id);
        // Only the zone's current controller is unmapped, so removing a replaced one leaves its
        // successor in place.
        if (Controllers.TryGetValue(zone, out ZDO owner) && owner.m_uid == id)
            Controllers.Remove(zone);
    }

    /// <summary>
    /// Prunes ids that no longer resolve to a ZDO, keeps valid ZDOs of the requested prefabs, and
    /// sorts them by user id and then object id, so the order is stable between calls.
    /// </summary>
    internal static List<ZDO> Find(IEnumerable<string> prefabs)
    {
        Sync();
        HashSet<int> hashes = new HashSet<int>();
        foreach (string prefab in prefabs) hashes.Add(prefab.GetStableHashCode());
        Walk(hashes);

        List<ZDO> found = new List<ZDO>();
        List<ZDOID> stale = new List<ZDOID>();
        foreach (ZDOID id in Pieces)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null) { stale.Add(id); continue; }
            if (zdo.IsValid() && hashes.Contains(zdo.GetPrefab())) found.Add(zdo);
        }
        foreach (ZDOID id in stale) Pieces.Remove(id);
        found.Sort((a, b) =>
        {
            int user = a.m_uid.UserID.CompareTo(b.m_uid.UserID);
            return user != 0 ? user : a.m_uid.ID.CompareTo(b.m_uid.ID);
        });
        return found;
    }

    /// <summary>
    /// ZoneReads is reset here and then counts the generated zones that still lacked a controller
    /// and were swept individually. Until the controller prefab hash is known, the map is returned
    /// as it stands.
    /// </summary>
    internal static IReadOnlyDictionary<Vector2s, ZDO> ZoneControllers(ZoneSystem zones)
    {
        Sync();
        // An empty request still gives Walk the chance to learn the controller prefab.
        Walk(new HashSet<int>());
        ZoneReads = 0;
        if (_controllerHash == 0) return Controllers;
        HashSet<Vector2s> generated = Reconciler.GeneratedZones(zones);
        List<ZDO> scratch = new List<ZDO>();
        HashSet<int> hashes = new HashSet<int> { _controllerHash };
        foreach (Vector2s zone in generated)
        {
            if (Controllers.ContainsKey(zone)) continue;
            ZoneReads++;
            ZdoSweep.CollectZone(zone, hashes, scratch);
            foreach (ZDO zdo in scratch) AddController(zdo);
        }
        return Controllers;
    }

    private static void Walk(HashSet<int> needed)
    {
        HashSet<int> unknown = new HashSet<int>();
        foreach (int hash in needed)
        {
            if (!Walked.Contains(hash)) unknown.Add(hash);
        }
        ZoneSystem zones = ZoneSystem.instance;
        bool learnController = _controllerHash == 0 && zones != null
            && zones.m_zoneCtrlPrefab != null;
        if (learnController)
            _controllerHash = zones.m_zoneCtrlPrefab.name.GetStableHashCode();
        if (unknown.Count == 0 && !learnController) return;
        HashSet<int> sweep = new HashSet<int>(unknown);
        if (learnController) sweep.Add(_controllerHash);
        Walks++;
        foreach (KeyValuePair<int, List<ZDO>> hashGroup in ZdoSweep.CollectMany(sweep))
        {
            foreach (ZDO zdo in hashGroup.Value)
            {
                if (learnController && hashGroup.Key == _controllerHash)
                    AddController(zdo);
                // Only objects with a non-empty location key count as pieces.
                if (unknown.Contains(hashGroup.Key)
                    && zdo.GetString(SignpostBuilder.LocationKey, "").Length > 0) Pieces.Add(zdo.m_uid);
            }
        }
        Walked.UnionWith(unknown);
    }

    /// <summary>
    /// A second controller in the same zone replaces the first, and the first one's reverse entry
    /// is dropped.
    /// </summary>
    private static void AddController(ZDO zdo)
    {
        Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
        if (Controllers.TryGetValue(zone, out ZDO previous))
            ControllerZones.Remove(previous.m_uid);
        Controllers[zone] = zdo;
        ControllerZones[zdo.m_uid] = zone;
    }
}
