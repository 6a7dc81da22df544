// Stand-in for the game's zone system, so that the plug-in runs here: it generates the world's
// location instances from the seed at start, spawns the zones around the local player (zone
// controller, vegetation, the location placed there) and drops a unique location's other
// candidates once one of them is placed.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZoneSystem : MonoBehaviour
{
    internal const int ZoneSize = 64;
    internal const float WaterLevel = 30f;

    public static ZoneSystem instance;

    public int m_zoneSize = ZoneSize;
    public float m_waterLevel = WaterLevel;
    /// <summary>Zones within this many zones of the local player's are spawned.</summary>
    public int m_activeArea = 1;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    public Dictionary<Vector2s, LocationInstance> m_locationInstances = new Dictionary<Vector2s, LocationInstance>();
    public Dictionary<string, List<LocationInstance>> m_locationIDCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationGroupCache = new Dictionary<string, List<LocationInstance>>();
    public Dictionary<string, List<LocationInstance>> m_locationMaxGroupCache = new Dictionary<string, List<LocationInstance>>();
    public GameObject m_zoneCtrlPrefab;
    public List<ZoneVegetation> m_vegetation = new List<ZoneVegetation>();
    private HashSet<Vector2s> m_generatedZones = new HashSet<Vector2s>();
    private readonly HashSet<Vector2s> m_spawnedZones = new HashSet<Vector2s>();

    public bool LocationsGenerated { get; private set; }

    public enum SpawnMode { Full, Client, Ghost }

    public struct SectorIndex : IEquatable<SectorIndex>
    {
        public int Sector;

        public bool Equals(SectorIndex other) => Sector == other.Sector;
        public override bool Equals(object obj) => obj is SectorIndex other && Equals(other);
        public override int GetHashCode() => Sector;
    }

    public class ZoneLocation
    {
        public string m_prefabName;
        public Heightmap.Biome m_biome;
        public float m_exteriorRadius;
        public float m_interiorRadius;
        public bool m_unique;
        public int m_quantity;
        public string m_group = "";
        public float m_minDistance;
        public float m_minDistanceFromSimilar;
    }

    public class LocationInstance
    {
        public ZoneLocation m_location;
        public Vector3 m_position;
        public bool m_placed;
    }

    public class ZoneVegetation
    {
        public GameObject m_prefab;
        public bool m_enable = true;
        public float m_scaleMin = 1f;
        public float m_scaleMax = 1f;
        /// <summary>How many grow in a zone of each biome that allows them.</summary>
        public int m_perZone;
        public Heightmap.Biome m_biome;
    }

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Takes over a saved world's generated zones and location instances.</summary>
    internal void Continue(ZoneSystem previous)
    {
        m_generatedZones = previous.m_generatedZones;
        m_locationInstances = previous.m_locationInstances;
        m_locationIDCache = previous.m_locationIDCache;
        m_locationGroupCache = previous.m_locationGroupCache;
        m_locationMaxGroupCache = previous.m_locationMaxGroupCache;
        LocationsGenerated = previous.LocationsGenerated;
    }

    /// <summary>Zone (0, 0) runs from 0 to 64 on both axes.</summary>
    public static Vector2s GetZone(Vector3 point) =>
        new Vector2s(Mathf.FloorToInt(point.x / ZoneSize), Mathf.FloorToInt(point.z / ZoneSize));

    /// <summary>
    /// Gives the zone's centre on this stub's grid, so zone (0, 0) centres on (32, 0, 32). In
    /// Valheim, zones are centred on multiples of 64: zone (0, 0) spans -32 to 32 and GetZonePos
    /// returns (0, 0, 0) for it. Points near the origin therefore fall in different zones here.
    /// </summary>
    public static Vector3 GetZonePos(Vector2s zone) =>
        new Vector3(zone.x * ZoneSize + ZoneSize / 2f, 0f, zone.y * ZoneSize + ZoneSize / 2f);

    /// <summary>The zone's index in the sector lists; a zone past the world's edge shares the edge's.</summary>
    public static SectorIndex SectorToIndex(Vector2s zone)
    {
        int x = Math.Clamp(zone.x + ZDOMan.Half, 0, ZDOMan.Width - 1);
        int y = Math.Clamp(zone.y + ZDOMan.Half, 0, ZDOMan.Width - 1);
        return new SectorIndex { Sector = y * ZDOMan.Width + x };
    }

    /// <summary>
    /// Always succeeds with the generated terrain height and ignores built pieces and other
    /// colliders. Valheim's FindFloor casts a ray down against solid colliders and returns false
    /// when it hits nothing.
    /// </summary>
    public bool FindFloor(Vector3 p, out float height)
    {
        height = HeightmapBuilder.Build(WorldGenerator.instance, p);
        return true;
    }

    /// <summary>Places each location's candidates from the seed, in zones of its biome.</summary>
    public void GenerateLocations()
    {
        WorldGenerator world = WorldGenerator.instance;
        foreach (ZoneLocation location in m_locations)
        {
            var random = new System.Random(world.GetSeed() ^ location.m_prefabName.GetStableHashCode());
            var placed = new List<Vector3>();
            for (int attempt = 0; attempt < 20000 && placed.Count < location.m_quantity; attempt++)
            {
                double angle = random.NextDouble() * Math.PI * 2, distance = location.m_minDistance + random.NextDouble() * (WorldGenerator.WorldRadius - 300f - location.m_minDistance);
                var zone = GetZone(new Vector3((float)(Math.Cos(angle) * distance), 0f, (float)(Math.Sin(angle) * distance)));
                Vector3 position = GetZonePos(zone) + new Vector3((float)(random.NextDouble() * 32 - 16), 0f, (float)(random.NextDouble() * 32 - 16));
                if (m_locationInstances.ContainsKey(zone) || world.GetBiome(position.x, position.z) != location.m_biome
                    || placed.Exists(other => Vector3.Distance(other, position) < location.m_minDistanceFromSimilar)) continue;
                FindFloor(position, out position.y);
                if (position.y <= m_waterLevel) continue;
                placed.Add(position);
                var instance = new LocationInstance { m_location = location, m_position = position };
                m_locationInstances.Add(zone, instance);
                Cache(m_locationIDCache, location.m_prefabName).Add(instance);
                Cache(m_locationGroupCache, location.m_group).Add(instance);
                Cache(m_locationMaxGroupCache, location.m_group).Add(instance);
            }
        }
        LocationsGenerated = true;
    }

    private static List<LocationInstance> Cache(Dictionary<string, List<LocationInstance>> cache, string key)
    {
        if (!cache.TryGetValue(key, out List<LocationInstance> list)) cache[key] = list = new List<LocationInstance>();
        return list;
    }

    private void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null || !LocationsGenerated) return;
        Vector2s centre = GetZone(player.transform.position);
        for (int dx = -m_activeArea; dx <= m_activeArea; dx++)
            for (int dy = -m_activeArea; dy <= m_activeArea; dy++)
            {
                var zone = new Vector2s(centre.x + dx, centre.y + dy);
                if (!m_spawnedZones.Contains(zone) && SpawnZone(zone, SpawnMode.Full)) m_spawnedZones.Add(zone);
            }
    }

    /// <summary>Spawns a zone; the first time, it generates it: its controller, its vegetation and
    /// the location instance in it, which is then placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SpawnZone(Vector2s zoneID, SpawnMode mode)
    {
        // Always reports success and does nothing in Client or Ghost mode. Valheim's SpawnZone
        // returns false while the zone's terrain is not ready, whereas Update here marks each zone
        // spawned on the first frame it comes into range.
        if (mode == SpawnMode.Full && m_generatedZones.Add(zoneID)) Generate(zoneID);
        return true;
    }

    private void Generate(Vector2s zoneID)
    {
        WorldGenerator world = WorldGenerator.instance;
        Vector3 centre = GetZonePos(zoneID);
        ZDOMan.instance.CreateNewZDO(centre, m_zoneCtrlPrefab.name.GetStableHashCode());
        var random = new System.Random(world.GetSeed() ^ (zoneID.x * 7919 + zoneID.y * 104729));
        Heightmap.Biome biome = world.GetBiome(centre.x, centre.z);
        foreach (ZoneVegetation vegetation in m_vegetation)
        {
            if (!vegetation.m_enable || (vegetation.m_biome & biome) == 0 || vegetation.m_prefab.GetComponent<ZNetView>() == null) continue;
            for (int i = 0; i < vegetation.m_perZone; i++)
            {
                var position = centre + new Vector3((float)(random.NextDouble() - 0.5) * ZoneSize, 0f, (float)(random.NextDouble() - 0.5) * ZoneSize);
                FindFloor(position, out position.y);
                if (position.y <= m_waterLevel) continue;
                ZDO zdo = ZDOMan.instance.CreateNewZDO(position, vegetation.m_prefab.name.GetStableHashCode());
                zdo.SetRotation(Quaternion.LookRotation(new Vector3((float)random.NextDouble() - 0.5f, 0f, (float)random.NextDouble() - 0.5f), Vector3.up));
                zdo.Set(ZDOVars.s_scaleScalarHash, vegetation.m_scaleMin + (float)random.NextDouble() * (vegetation.m_scaleMax - vegetation.m_scaleMin));
            }
        }
        if (m_locationInstances.TryGetValue(zoneID, out LocationInstance location) && !location.m_placed)
        {
            location.m_placed = true;
            if (location.m_location.m_unique) RemoveUnplacedLocations(location.m_location);
        }
    }

    /// <summary>Drops the location's candidates that are not placed, from the instances and the caches.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveUnplacedLocations(ZoneLocation location)
    {
        foreach (Vector2s zone in m_locationInstances.Where(pair => pair.Value.m_location == location && !pair.Value.m_placed).Select(pair => pair.Key).ToList())
            m_locationInstances.Remove(zone);
        foreach (var cache in new[] { m_locationIDCache, m_locationGroupCache, m_locationMaxGroupCache })
            foreach (List<LocationInstance> list in cache.Values)
                list.RemoveAll(instance => instance.m_location == location && !instance.m_placed);
    }
}
