using System.Collections.Generic;

namespace MerchantSignposts;

/// <summary>Looks up placed objects by prefab, across the loaded world.</summary>
internal static class ZdoSweep
{
    /// <summary>One linear walk of the whole world, collecting every prefab of interest at
    /// once. Returns an entry for every requested prefab (possibly an empty list), so an
    /// absent prefab is indistinguishable from one with no live objects.</summary>
    internal static Dictionary<int, List<ZDO>> CollectMany(IEnumerable<int> prefabs)
    {
        var result = new Dictionary<int, List<ZDO>>();
        foreach (var prefab in prefabs) if (!result.ContainsKey(prefab)) result.Add(prefab, new());
        if (result.Count == 0) return result;

        // One object may sit in both a sector list and the portal lists; the set keeps one entry
        // per prefab and uid.
        HashSet<(int prefab, ZDOID uid)> seen = new();
        void Sector(List<ZDO>? sector)
        {
            if (sector == null) return;
            foreach (var zdo in sector)
            {
                int prefab = zdo.GetPrefab();
                // Invalid objects are skipped even when their prefab was requested.
                if (!zdo.IsValid() || !result.TryGetValue(prefab, out var bucket)) continue;
                if (seen.Add((prefab, zdo.m_uid)))
                    bucket.Add(zdo);
            }
        }

        // Assumes ZDOMan.instance and its sector array exist; portals alone may be null.
        foreach (var sector in GameFields.Sectors(ZDOMan.instance)) Sector(sector);
        var portals = GameFields.Portals(ZDOMan.instance);
        if (portals != null) foreach (var sector in portals.Values) Sector(sector);
        return result;
    }

    /// <summary>Regional variant of <see cref="CollectMany"/>: walks one zone's sector and its
    /// portal entry, and writes into a reused buffer.</summary>
    internal static void CollectZone(Vector2s zone, HashSet<int> prefabs, List<ZDO> output)
    {
        output.Clear();
        var seen = new HashSet<ZDOID>();
        void Sector(List<ZDO>? sector)
        {
            if (sector == null) return;
            foreach (var zdo in sector)
                if (zdo.IsValid() && prefabs.Contains(zdo.GetPrefab()) && seen.Add(zdo.m_uid))
                    output.Add(zdo);
        }
        var index = ZoneSystem.SectorToIndex(zone);
        // index.Sector must fall inside the sector array.
        Sector(GameFields.Sectors(ZDOMan.instance)[index.Sector]);
        var portals = GameFields.Portals(ZDOMan.instance);
        if (portals != null && portals.TryGetValue(index, out var post)) Sector(post);
    }

    /// <summary>Collect every ZDO of the prefab, resuming the engine's iterative walk until done.</summary>
    internal static void Collect(string prefab, List<ZDO> output)
    {
        output.Clear();
        int index = 0;
        // The engine call returns false until its walk is complete, and index carries the position
        // between calls. The whole walk runs within this frame.
        while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, output, ref index)) { }
        // Drop duplicates.
        var seen = new HashSet<ZDOID>();
        // RemoveAll keeps the first occurrence of each uid and drops later ones.
        output.RemoveAll(zdo => !seen.Add(zdo.m_uid));
    }
}
