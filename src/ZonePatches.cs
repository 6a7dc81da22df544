/*
 * Harmony postfixes on the zone system that ask Reconciler for a sweep after zone spawning and
 * after unplaced locations are removed.
 */
using HarmonyLib;

namespace MerchantSignposts;

/// <summary>
/// Notifications for zone generation events.
/// </summary>
[HarmonyPatch]
internal static class ZonePatches
{
    /// <summary>
    /// Tracks the network instance that owns Completed, so a new session starts with an empty
    /// record.
    /// </summary>
    private static ZNet? _session;
    private static readonly System.Collections.Generic.HashSet<Vector2s> Completed = new();

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZoneSystem), "SpawnZone")]
    private static void AfterSpawnZone(Vector2s __0, ZoneSystem.SpawnMode mode,
        bool __result)
    {
        // A new session starts a fresh record of completed zones.
        if (!ReferenceEquals(_session, ZNet.instance)) { _session = ZNet.instance; Completed.Clear(); }
        // Only the first successful spawn of each zone per session counts, and only while world
        // placement is enabled.
        if (!__result || !Completed.Add(__0) ||
            !MerchantSignpostsPlugin.WorldPlacement.Value) return;
        // Only Client and Full spawn modes request the extending sweep.
        if (mode == ZoneSystem.SpawnMode.Client || mode == ZoneSystem.SpawnMode.Full)
            Reconciler.RequestExtendingSweep();
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(ZoneSystem), "RemoveUnplacedLocations")]
    private static void RemoveUnplacedLocations()
    {
        Reconciler.RequestSweep(false);
    }
}
