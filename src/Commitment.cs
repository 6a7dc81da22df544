/*
 * On the server, Observe tests the positions of ready peers and the local player against signpost
 * boards. The first player within the horizontal commit distance of a qualifying board has the
 * board marked seen, and the board's location is committed at its stored target. Commit keeps the
 * unplaced location instance near that target and removes every other candidate of the same prefab
 * from ZoneSystem's instance table and its three caches. Both methods request an extending sweep
 * from Reconciler afterwards. Mark sets a boolean key only when it is not already true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts;

// Proof of sight: a player within the commit distance of an unseen board
// commits the camp that board points to.
internal static class Commitment
{
    internal static void Observe(List<ZDO> boards)
    {
        var znet = ZNet.instance;
        if (!MerchantSignpostsPlugin.CommitmentEnabled.Value ||
            !MerchantSignpostsPlugin.WorldPlacement.Value ||
            znet == null ||
            !znet.IsServer() ||
            ZDOMan.instance == null)
        {
            return;
        }

        // Collects one position per player: every ready peer, plus the local player when one
        // exists.
        var entries = new List<(Vector3 point, string name)>();
        foreach (var peer in znet.GetPeers())
        {
            if (peer.IsReady())
            {
                entries.Add((peer.m_refPos, peer.m_playerName));
            }
        }

        var local = Player.m_localPlayer;
        if (local != null)
        {
            entries.Add((local.transform.position, local.GetPlayerName()));
        }

        if (entries.Count == 0 || SignpostPlan.Get() == null)
        {
            return;
        }

        // A NaN, infinite or negative distance skips every board; zero only matches a player
        // standing at the board's exact horizontal position.
        var distance = MerchantSignpostsPlugin.CommitDistance.Value;
        if (float.IsNaN(distance) || float.IsInfinity(distance) || distance < 0f)
        {
            return;
        }

        foreach (var piece in boards)
        {
            var location = piece.GetString(SignpostBuilder.LocationKey);
            // Only automatic boards count here, and only if they have a location and an origin and
            // are neither retired nor already seen.
            if (location.Length == 0 ||
                piece.GetBool(SignpostBuilder.ManualKey) ||
                !piece.GetVec3(SignpostBuilder.OriginKey, out _) ||
                piece.GetBool(SignpostBuilder.RetiredKey) ||
                piece.GetBool(SignpostBuilder.SeenKey))
            {
                continue;
            }

            foreach (var entry in entries)
            {
                var offset = piece.GetPosition() - entry.point;
                // Height is ignored and squares are compared to avoid a square root; with distance
                // 20 the limit is 400, and an offset of (12, y, 16) gives 144 + 256 = 400, which
                // is not greater, so it commits.
                if (offset.x * offset.x + offset.z * offset.z > distance * distance)
                {
                    continue;
                }

                Mark(piece, SignpostBuilder.SeenKey);
                Reconciler.RequestExtendingSweep();
                Commit(location, piece.GetVec3(SignpostBuilder.TargetKey, Vector3.zero), entry.name);
                // Each board commits at most once and credits the first player found in range.
                break;
            }
        }
    }

    internal static void Commit(string location, Vector3 target, string player)
    {
        var zones = ZoneSystem.instance;
        if (ZNet.instance == null || !ZNet.instance.IsServer() || zones == null)
        {
            return;
        }

        var discarded = new List<Vector2s>();
        var committed = false;
        // A placed instance of the location ends the method before anything is removed, even when
        // near candidates were already seen.
        foreach (var pair in zones.m_locationInstances)
        {
            var instance = pair.Value;
            if (instance.m_location == null || instance.m_location.m_prefabName != location)
            {
                continue;
            }

            if (instance.m_placed)
            {
                // An already placed camp is left alone.
                return;
            }

            if (Reconciler.Near(instance.m_position, target))
            {
                committed = true;
            }
            else
            {
                discarded.Add(pair.Key);
            }
        }

        // Changes happen only when some candidate lies near the target and at least one does not;
        // with three unplaced instances and one near, two are removed.
        if (!committed || discarded.Count == 0)
        {
            return;
        }

        // Keys are removed after the scan because changing a dictionary while enumerating it
        // throws.
        foreach (var key in discarded)
        {
            zones.m_locationInstances.Remove(key);
        }
        // The caches keep their own lists of instances, so each one is pruned by the same rule as
        // the instance table.
        Prune(zones.m_locationIDCache.Values, location, target);
        Prune(zones.m_locationGroupCache.Values, location, target);
        Prune(zones.m_locationMaxGroupCache.Values, location, target);

        var label = Merchants.TryFind(location, out var merchant) ? merchant.Label : location;
        MerchantSignpostsPlugin.Log.LogInfo(
            $"[MerchantSignposts] committed {label} at {DateTime.UtcNow:O} on {player}'s sighting, {discarded.Count} candidates discarded");

        Reconciler.RequestExtendingSweep();
    }

    // Removes the unplaced candidates of the location away from the committed target.
    private static void Prune(IEnumerable<List<ZoneSystem.LocationInstance>> caches, string location, Vector3 target)
    {
        foreach (var cache in caches)
        {
            cache.RemoveAll(instance => instance.m_location != null &&
                instance.m_location.m_prefabName == location &&
                !instance.m_placed &&
                !Reconciler.Near(instance.m_position, target));
        }
    }

    // Only a changed value is set, under this server's session identity.
    internal static void Mark(ZDO zdo, string key)
    {
        if (zdo.GetBool(key))
        {
            return;
        }
        // Takes ownership for this session before writing, so the value is written under this
        // server's identity.
        zdo.SetOwner(ZDOMan.GetSessionID());
        zdo.Set(key, true);
    }
}
