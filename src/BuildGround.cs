/*
 * Finds the ground height at a point by collecting terrain-edit data from one compiler prefab in
 * the point's zone. It converts the point to coordinates measured from the zone's corner and hands
 * both to TerrainEdits.Height, together with callbacks for generated terrain height and for
 * logging invalid edits. CheckMirrors uses reflection to warn when game terrain methods that this
 * height calculation mirrors can no longer be found.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts;

internal static class BuildGround
{
    /// <summary>
    /// Prefab hashes that ZdoSweep.CollectZone filters on; GetStableHashCode yields the same value
    /// on every run.
    /// </summary>
    private static readonly HashSet<int> CompilerPrefabs = new()
    {
        "_TerrainCompiler".GetStableHashCode(),
    };

    // The bytes as written, collected by the zone that encloses the spawn;
    // no piece of any other is decoded for it.
    internal static float Height(Vector3 position)
    {
        var zones = ZoneSystem.instance;
        var world = WorldGenerator.instance;
        var zone = ZoneSystem.GetZone(position);
        var center = ZoneSystem.GetZonePos(zone);
        // Zone corner is the centre minus half the zone size, so position minus corner is a local
        // offset; with zone size 64 and centre x 128, x0 is 96 and a point at x 100 becomes 4.
        var x0 = center.x - zones.m_zoneSize / 2f;
        var z0 = center.z - zones.m_zoneSize / 2f;

        var pieces = new List<ZDO>();
        ZdoSweep.CollectZone(zone, CompilerPrefabs, pieces);

        var bytes = new List<byte[]>(pieces.Count);
        foreach (var piece in pieces)
        {
            // Drops any collected piece whose own position lies in a different zone.
            if (ZoneSystem.GetZone(piece.GetPosition()) != zone)
            {
                continue;
            }
            bytes.Add(piece.GetByteArray(ZDOVars.s_TCData));
        }

        // The generated-height callback turns local coordinates back into world ones by adding the
        // corner; the last argument is the generated height at the point itself.
        return TerrainEdits.Height(
            bytes,
            position.x - x0,
            position.z - z0,
            zones.m_zoneSize,
            (x, z) => SignpostPlan.TerrainHeight(world, zones, new Vector3(x0 + x, 0f, z0 + z)),
            () => MerchantSignpostsPlugin.Log.LogWarning(
                $"[MerchantSignposts] invalid terrain edits in zone ({zone.x}, {zone.y}); using generated ground"),
            SignpostPlan.TerrainHeight(world, zones, position));
    }

    // The game methods the terrain height mirrors; a missing one means a
    // release has moved them.
    internal static void CheckMirrors()
    {
        MethodInfo[] targets =
        {
            AccessTools.Method(typeof(TerrainComp), "Save"),
            AccessTools.Method(typeof(TerrainComp), "Load"),
            AccessTools.Method(typeof(TerrainComp), "ApplyToHeightmap"),
            AccessTools.Method(typeof(HeightmapBuilder), "Build"),
            AccessTools.Method(typeof(Heightmap), "RebuildCollisionMesh"),
        };
        // AccessTools.Method gives null for a name it cannot find; returning on the first null
        // means at most one warning per call.
        foreach (var target in targets)
        {
            if (target == null)
            {
                MerchantSignpostsPlugin.Log.LogWarning(
                    "[MerchantSignposts] a mirrored terrain method is missing; review terrain height compatibility");
                return;
            }
        }
    }
}
