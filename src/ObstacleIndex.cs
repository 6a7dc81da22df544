/*
 * Keeps a 64-unit grid of world-space boxes for networked vegetation objects and of build-range
 * discs for crafting stations, so that a proposed sign box can be tested against both. Build
 * measures each enabled vegetation prefab and each crafting-station prefab, sweeps the matching
 * ZDOs once and inserts them. Refresh either rebuilds, or calls Extend to read only zones not yet
 * in the indexed-zone set. Remove drops an object's boxes and disc by ZDOID. TryClear gives no
 * answer until every zone within the largest vegetation reach of the sign has been generated.
 */
namespace MerchantSignposts;

using System;
using System.Collections.Generic;

using UnityEngine;

internal sealed class ObstacleIndex
{
    /// <summary>
    /// Added to each station prefab's build range to form its disc radius.
    /// </summary>
    internal const float BaseReach = 5f;

    internal int Count => _count;
    internal int StationCount => _discs.Count;
    internal int UnnetworkedCount => _unnetworked.Count;
    internal IEnumerable<string> UnnetworkedNames => _unnetworked;

    private const float CellSize = 64f;
    /// <summary>
    /// A box is stored in every cell its horizontal extent touches, so one box can appear in
    /// several buckets.
    /// </summary>
    private readonly Dictionary<(int x, int z), List<Bounds>> _cells = new();
    /// <summary>
    /// Prefabs that measured fine but have no ZNetView; they cannot be found as ZDOs, so they are
    /// reported here and never indexed.
    /// </summary>
    private readonly HashSet<string> _unnetworked = new(StringComparer.Ordinal);
    /// <summary>
    /// One entry per distinct prefab name, holding unscaled local bounds keyed by the name's stable
    /// hash.
    /// </summary>
    private readonly List<(int hash, Bounds local)> _measured = new();
    /// <summary>
    /// Union of vegetation and station hashes, used as the filter for both the full sweep and
    /// per-zone sweeps.
    /// </summary>
    private readonly HashSet<int> _hashes = new();
    /// <summary>
    /// World boxes per object, so Remove can revisit exactly the cells it filled and Extend can
    /// skip objects already indexed.
    /// </summary>
    private readonly Dictionary<ZDOID, List<Bounds>> _byObject = new();
    private readonly HashSet<Vector2s> _indexed = new();
    private readonly Dictionary<int, float> _stations = new();
    private readonly Dictionary<(int x, int z), List<Disc>> _stationCells = new();
    private readonly Dictionary<ZDOID, Disc> _discs = new();
    /// <summary>
    /// Largest horizontal distance a scaled box corner can lie from its object's position; it
    /// widens the zones RequiredZones demands.
    /// </summary>
    private float _maximumReach;
    /// <summary>
    /// Counts boxes in the grid, not objects.
    /// </summary>
    private int _count;

    /// <summary>
    /// An id that had both a disc and boxes adds two here.
    /// </summary>
    internal int Removed { get; private set; }
    internal int ExtendedZones { get; private set; }
    internal string Maintenance { get; private set; } = "full";
    /// <summary>
    /// Returns a new index when asked to rebuild or when there is none, marking the given zones as
    /// already covered; otherwise grows the live index in place and returns it.
    /// </summary>
    internal static ObstacleIndex Refresh(ObstacleIndex live,
        bool rebuild, ZoneSystem zones, HashSet<Vector2s> generated)
    {
        if (rebuild || live == null)
        {
            ObstacleIndex fresh = Build(zones);
            fresh.MarkIndexed(generated);
            return fresh;
        }

        live.Extend(generated);
        return live;
    }

    internal static ObstacleIndex Build(ZoneSystem zones)
    {
        ObstacleIndex index = new ObstacleIndex();
        if (zones == null || ZDOMan.instance == null) return index;

        HashSet<string> queried = new HashSet<string>(StringComparer.Ordinal);
        foreach (ZoneSystem.ZoneVegetation configuration in zones.m_vegetation)
        {
            GameObject prefab = configuration.m_prefab;
            if (!configuration.m_enable || prefab == null) continue;
            // A prefab listed in several vegetation entries is indexed once, but every entry's
            // scale range counts toward the reach.
            bool repeated = !queried.Add(prefab.name);
            if (!SignpostBuilder.TryMeasure(prefab, out Bounds bounds)) continue;
            if (prefab.GetComponent<ZNetView>() == null)
            {
                index._unnetworked.Add(prefab.name);
                continue;
            }

            // Scaled local bounds can sit about `reach` outside their zone, around a
            // vertical corner of the horizontal footprint.
            float footprint = Mathf.Sqrt(Mathf.Max(bounds.min.x * bounds.min.x,
                bounds.max.x * bounds.max.x) + Mathf.Max(bounds.min.z * bounds.min.z,
                bounds.max.z * bounds.max.z));
            // Example: x from -1 to 3 and z from -2 to 2 gives sqrt(9 + 4) ≈ 3.61; with scales 0.8
            // to 1.5 the reach becomes about 5.41.
            index._maximumReach = Mathf.Max(index._maximumReach,
                footprint * Mathf.Max(Mathf.Abs(configuration.m_scaleMin),
                    Mathf.Abs(configuration.m_scaleMax)));
            if (!repeated) index._measured.Add((prefab.name.GetStableHashCode(), bounds));
        }

        // Station hashes must be known before the hash set is built, so one sweep can serve both
        // kinds.
        index.MeasureStations();
        foreach ((int hash, _) in index._measured) index._hashes.Add(hash);
        foreach (int hash in index._stations.Keys) index._hashes.Add(hash);

        Dictionary<int, List<ZDO>> candidates = ZdoSweep.CollectMany(index._hashes);
        foreach ((int hash, Bounds bounds) in index._measured)
        {
            foreach (ZDO zdo in candidates[hash])
                index.Add(zdo, bounds);
        }
        foreach (int hash in index._stations.Keys)
        {
            foreach (ZDO zdo in candidates[hash])
                index.AddStation(zdo);
        }
        return index;
    }

    private void MeasureStations()
    {
        ZNetScene scene = ZNetScene.instance;
        if (scene == null) return;
        foreach (GameObject prefab in scene.m_prefabs)
        {
            if (prefab == null) continue;
            CraftingStation station = prefab.GetComponent<CraftingStation>();
            if (station == null || prefab.GetComponent<ZNetView>() == null) continue;
            // Non-positive radii are skipped; when several prefabs share a hash, the largest
            // radius is kept.
            float radius = station.m_rangeBuild + BaseReach;
            if (radius <= 0f) continue;
            int hash = prefab.name.GetStableHashCode();
            _stations[hash] = _stations.TryGetValue(hash, out float largest)
                ? Mathf.Max(largest, radius) : radius;
        }
    }

    /// <summary>
    /// Marks zones as covered without reading them, since Build has already swept them.
    /// </summary>
    internal void MarkIndexed(IEnumerable<Vector2s> zones)
    {
        Maintenance = "full";
        ExtendedZones = 0;
        if (zones != null) _indexed.UnionWith(zones);
    }

    /// <summary>
    /// Sweeps only zones not yet covered; ExtendedZones reports how many this call read.
    /// </summary>
    internal void Extend(HashSet<Vector2s> generated)
    {
        Maintenance = "extend";
        ExtendedZones = 0;
        if (generated == null || ZDOMan.instance == null) return;
        List<ZDO> scratch = new List<ZDO>();
        foreach (Vector2s zone in generated)
        {
            if (!_indexed.Add(zone)) continue;
            ExtendedZones++;
            ZdoSweep.CollectZone(zone, _hashes, scratch);
            foreach (ZDO zdo in scratch)
            {
                // A no-op for non-station prefabs and for discs that are already known.
                AddStation(zdo);
                // Skips objects already indexed, so a zone swept twice does not duplicate their
                // boxes.
                if (_byObject.ContainsKey(zdo.m_uid)) continue;
                foreach ((int hash, Bounds local) in _measured)
                {
                    if (hash == zdo.GetPrefab()) Add(zdo, local);
                }
            }
        }
    }

    /// <summary>
    /// Removes the station disc and the vegetation boxes for the id independently; an unknown id
    /// changes nothing.
    /// </summary>
    internal void Remove(ZDOID id)
    {
        if (_discs.TryGetValue(id, out Disc disc))
        {
            _discs.Remove(id);
            Removed++;
            foreach ((int x, int z) in disc.Cells())
            {
                if (!_stationCells.TryGetValue((x, z), out List<Disc> bucket)) continue;
                bucket.Remove(disc);
                if (bucket.Count == 0) _stationCells.Remove((x, z));
            }
        }
        if (!_byObject.TryGetValue(id, out List<Bounds> bounds)) return;
        _byObject.Remove(id);
        Removed++;
        foreach (Bounds bound in bounds)
        {
            _count--;
            for (int x = Cell(bound.min.x); x <= Cell(bound.max.x); x++)
            {
                for (int z = Cell(bound.min.z); z <= Cell(bound.max.z); z++)
                {
                    if (!_cells.TryGetValue((x, z), out List<Bounds> cell)) continue;
                    // Bounds compare by value, so this drops the first equal box; identical boxes
                    // from other objects are interchangeable.
                    cell.Remove(bound);
                    if (cell.Count == 0) _cells.Remove((x, z));
                }
            }
        }
    }

    private void Add(ZDO zdo, Bounds local)
    {
        // A zero vector means no per-axis scale was stored, so the uniform scalar is used,
        // defaulting to 1.
        Vector3 scale = zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
        if (scale == Vector3.zero)
        {
            float scalar = zdo.GetFloat(ZDOVars.s_scaleScalarHash, 1f);
            scale = new Vector3(scalar, scalar, scalar);
        }
        Bounds world = Transform(local, zdo.GetPosition(), zdo.GetRotation(), scale);
        if (!_byObject.TryGetValue(zdo.m_uid, out List<Bounds> footprint))
            _byObject.Add(zdo.m_uid, footprint = new List<Bounds>());
        footprint.Add(world);
        Add(world);
    }

    internal void AddStation(ZDO zdo)
    {
        if (!_stations.TryGetValue(zdo.GetPrefab(), out float radius)
            || _discs.ContainsKey(zdo.m_uid)) return;
        Vector3 position = zdo.GetPosition();
        Disc disc = new Disc(position.x, position.z, radius);
        _discs.Add(zdo.m_uid, disc);
        foreach ((int x, int z) in disc.Cells())
        {
            if (!_stationCells.TryGetValue((x, z), out List<Disc> bucket))
                _stationCells.Add((x, z), bucket = new List<Disc>());
            bucket.Add(disc);
        }
    }

    /// <summary>
    /// Returns false when the answer is not yet known because a required zone is ungenerated.
    /// Otherwise it returns true, with clear false if the sign hits an obstacle box or, when
    /// keepOutOfBases is set, lies within a station disc.
    /// </summary>
    internal bool TryClear(Bounds sign,
        HashSet<Vector2s> generated, bool keepOutOfBases, out bool clear)
    {
        clear = false;
        if (generated == null) return false;
        foreach (Vector2s zone in RequiredZones(sign))
        {
            if (!generated.Contains(zone)) return false;
        }

        for (int x = Cell(sign.min.x); x <= Cell(sign.max.x); x++)
        {
            for (int z = Cell(sign.min.z); z <= Cell(sign.max.z); z++)
            {
                if (!_cells.TryGetValue((x, z), out List<Bounds> bounds)) continue;
                foreach (Bounds bound in bounds)
                {
                    if (bound.Intersects(sign)) return true;
                }
            }
        }
        if (keepOutOfBases)
        {
            for (int x = Cell(sign.min.x); x <= Cell(sign.max.x); x++)
            {
                for (int z = Cell(sign.min.z); z <= Cell(sign.max.z); z++)
                {
                    if (!_stationCells.TryGetValue((x, z), out List<Disc> stations)) continue;
                    foreach (Disc station in stations)
                    {
                        if (station.Covers(sign)) return true;
                    }
                }
            }
        }
        clear = true;
        return true;
    }

    /// <summary>
    /// Floors, so negative positions go to negative cells: -0.5 maps to -1, and 130 maps to 2.
    /// </summary>
    private static int Cell(float position) =>
        Mathf.FloorToInt(position / CellSize);

    private void Add(Bounds obstacle)
    {
        _count++;
        for (int x = Cell(obstacle.min.x); x <= Cell(obstacle.max.x); x++)
        {
            for (int z = Cell(obstacle.min.z); z <= Cell(obstacle.max.z); z++)
            {
                if (!_cells.TryGetValue((x, z), out List<Bounds> bucket))
                    _cells.Add((x, z), bucket = new List<Bounds>());
                bucket.Add(obstacle);
            }
        }
    }

    /// <summary>
    /// Lists every zone touched by the sign box widened horizontally by the maximum reach, so any
    /// vegetation whose box could overlap the sign lies in one of them.
    /// </summary>
    internal List<Vector2s> RequiredZones(Bounds sign)
    {
        List<Vector2s> zones = new List<Vector2s>();
        Vector3 margin = new Vector3(_maximumReach, 0f, _maximumReach);
        Vector2s firstZone = ZoneSystem.GetZone(sign.min - margin);
        Vector2s lastZone = ZoneSystem.GetZone(sign.max + margin);
        for (short zoneX = firstZone.x; zoneX <= lastZone.x; zoneX++)
        {
            for (short zoneZ = firstZone.y; zoneZ <= lastZone.y; zoneZ++)
                zones.Add(new Vector2s(zoneX, zoneZ));
        }
        return zones;
    }

    /// <summary>
    /// Scales, rotates and translates all eight local corners, then returns the axis-aligned box
    /// around them; rotated boxes therefore come out larger than the original.
    /// </summary>
    internal static Bounds Transform(Bounds local,
        Vector3 position, Quaternion rotation, Vector3 scale)
    {
        bool first = true;
        Bounds world = default;
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 1, 2 and 4 choose max over min for x, y and z; corner 5 takes max.x, min.y and
            // max.z.
            Vector3 offset = new Vector3(
                (corner & 1) == 0 ? local.min.x : local.max.x,
                (corner & 2) == 0 ? local.min.y : local.max.y,
                (corner & 4) == 0 ? local.min.z : local.max.z);
            offset = Vector3.Scale(offset, scale);
            Vector3 point = position + rotation * offset;
            if (first) { world = new Bounds(point, Vector3.zero); first = false; }
            else world.Encapsulate(point);
        }
        return world;
    }

    /// <summary>
    /// A station's build area as a horizontal circle; height is ignored.
    /// </summary>
    private sealed class Disc
    {
        private readonly float _x;
        private readonly float _z;
        private readonly float _radius;
        internal Disc(float x, float z, float radius)
        {
            _x = x; _z = z; _radius = radius;
        }
        internal bool Covers(Bounds sign)
        {
            // Finds the point of the sign's rectangle nearest the centre; a centre inside the
            // rectangle gives distance 0. Example: centre (0,0), radius 10, sign x from 6 to 8 and
            // z from 6 to 8 gives 72 < 100, so it is covered.
            float nearestX = Mathf.Clamp(_x, sign.min.x, sign.max.x) - _x;
            float nearestZ = Mathf.Clamp(_z, sign.min.z, sign.max.z) - _z;
            return nearestX * nearestX + nearestZ * nearestZ < _radius * _radius;
        }
        /// <summary>
        /// Yields the cells of the disc's bounding square, which may include corner cells the
        /// circle itself misses.
        /// </summary>
        internal IEnumerable<(int x, int z)> Cells()
        {
            for (int x = Cell(_x - _radius); x <= Cell(_x + _radius); x++)
            {
                for (int z = Cell(_z - _radius); z <= Cell(_z + _radius); z++)
                    yield return (x, z);
            }
        }
    }
}
