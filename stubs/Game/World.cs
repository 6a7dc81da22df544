// Stand-in for the game's world generator and terrain, so that the plug-in runs here: a plain,
// deterministic terrain from the seed with every biome, water below the water level (ocean under
// it, swamps near it), and the ground that the terrain's heightmap gives.
using System;
using UnityEngine;

public class WorldGenerator
{
    public static WorldGenerator instance;

    /// <summary>Land ends at this distance from the centre; the ocean is beyond.</summary>
    internal const float WorldRadius = 4800f;

    private readonly int m_seed;

    public WorldGenerator(int seed)
    {
        m_seed = seed;
        instance = this;
    }

    public int GetSeed() => m_seed;

    /// <summary>The biome at a point: ocean below the water, mountains high up, the far north and
    /// south in their own bands, and regions of the other land biomes between.</summary>
    public Heightmap.Biome GetBiome(float wx, float wy, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        float height = BaseHeight(wx, wy);
        if (height < ZoneSystem.WaterLevel) return Heightmap.Biome.Ocean;
        if (height > ZoneSystem.WaterLevel + 70f) return Heightmap.Biome.Mountain;
        if (wy > 3800f) return Heightmap.Biome.DeepNorth;
        if (wy < -3800f) return Heightmap.Biome.AshLands;
        float region = Noise(wx / 900f, wy / 900f, 11);
        if (region < 0.36f) return Heightmap.Biome.Meadows;
        if (region < 0.52f) return Heightmap.Biome.BlackForest;
        if (region < 0.66f) return Heightmap.Biome.Swamp;
        if (region < 0.8f) return Heightmap.Biome.Plains;
        return Heightmap.Biome.Mistlands;
    }

    /// <summary>The height that the biome gives at a point: swamps lie about the water line,
    /// mountains rise, other land rolls gently above the base terrain.</summary>
    public float GetBiomeHeight(Heightmap.Biome biome, float wx, float wy, out Color mask, bool preGeneration = false, bool shoreMask = false)
    {
        mask = new Color(0f, 0f, 0f, 0f);
        float detail = Noise(wx / 40f, wy / 40f, 23);
        switch (biome)
        {
            case Heightmap.Biome.Ocean: return BaseHeight(wx, wy);
            case Heightmap.Biome.Swamp: return ZoneSystem.WaterLevel + (detail - 0.4f) * 5f;
            case Heightmap.Biome.Mountain: return BaseHeight(wx, wy) + detail * 25f;
            default: return BaseHeight(wx, wy) + detail * 4f;
        }
    }

    /// <summary>Rolling terrain about the water level, raised near the centre, sinking past the world's edge.</summary>
    private float BaseHeight(float wx, float wy)
    {
        float land = Noise(wx / 1100f, wy / 1100f, 1) * 0.6f + Noise(wx / 350f, wy / 350f, 2) * 0.3f + Noise(wx / 120f, wy / 120f, 3) * 0.1f;
        float distance = (float)Math.Sqrt(wx * wx + wy * wy);
        float height = ZoneSystem.WaterLevel + (land - 0.4f) * 220f;
        height += 25f * Math.Max(0f, 1f - distance / 700f);
        height -= Math.Max(0f, distance - WorldRadius) * 0.5f;
        return height;
    }

    /// <summary>Value noise in 0..1: random values at whole coordinates, smoothly blended between.</summary>
    private float Noise(float x, float y, int layer)
    {
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        float fx = Mathf.SmoothStep(0f, 1f, x - x0), fy = Mathf.SmoothStep(0f, 1f, y - y0);
        float a = Lattice(x0, y0, layer), b = Lattice(x0 + 1, y0, layer);
        float c = Lattice(x0, y0 + 1, layer), d = Lattice(x0 + 1, y0 + 1, layer);
        return (a + (b - a) * fx) * (1f - fy) + (c + (d - c) * fx) * fy;
    }

    private float Lattice(int x, int y, int layer)
    {
        unchecked
        {
            uint h = (uint)(x * 374761393 + y * 668265263 + m_seed * 1274126177 + layer * 1442695041);
            h = (h ^ (h >> 13)) * 1274126177;
            h ^= h >> 16;
            return (h & 0xFFFFFF) / (float)0x1000000;
        }
    }
}

public class Heightmap
{
    [Flags]
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 128,
        Mistlands = 256,
    }

    /// <summary>The collision mesh here is the ground function itself, so there is nothing to rebuild.</summary>
    public void RebuildCollisionMesh() { }
}

public static class HeightmapBuilder
{
    /// <summary>The ground at a point: the heights of the biomes at its zone's four corners,
    /// weighted by how near the point lies to each corner (smoothed).</summary>
    public static float Build(WorldGenerator world, Vector3 point)
    {
        float size = ZoneSystem.ZoneSize;
        Vector3 centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(point));
        float x0 = centre.x - size / 2f, z0 = centre.z - size / 2f;
        float u = Mathf.SmoothStep(0f, 1f, (point.x - x0) / size), v = Mathf.SmoothStep(0f, 1f, (point.z - z0) / size);
        float height = 0f;
        for (int corner = 0; corner < 4; corner++)
        {
            float cx = x0 + (corner & 1) * size, cz = z0 + (corner >> 1) * size;
            float weight = ((corner & 1) == 1 ? u : 1f - u) * ((corner >> 1) == 1 ? v : 1f - v);
            height += weight * world.GetBiomeHeight(world.GetBiome(cx, cz), point.x, point.z, out _);
        }
        return height;
    }
}

/// <summary>A zone's terrain edits. No one edits terrain in this world, so it holds none.</summary>
public class TerrainComp : MonoBehaviour
{
    public void Save() { }
    public void Load() { }
    public void ApplyToHeightmap() { }
}
