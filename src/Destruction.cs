/*
 * Records planned signpost pieces destroyed by anyone other than this mod, so that they can be
 * withheld from being rebuilt. DestructionAttribution patches the game's destroy RPC on the
 * server; each unretired planned piece that the mod did not expect to destroy is passed to
 * DestroyedStore.Record. DestroyedStore holds markers keyed by identity, plus a list of markers
 * that have no identity. It stores each marker as one line on the controller ZDO of the zone that
 * contains the marker's origin. Prepare loads those lines once per session, applies the
 * restoration setting, prunes markers whose camp is gone and writes dirty zones; RecheckBeforeSave
 * rewrites every relevant zone. All state is static and is reset whenever ZNet.instance changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts;

/// <summary>
/// One withheld signpost: Identity may be empty, Time is in ZNet seconds, and the zone of Origin
/// decides which controller stores it.
/// </summary>
internal sealed class DestroyedMarker
{
    internal string Identity;
    internal string LocationPrefab;
    internal Vector3 Target;
    internal Vector3 Origin;
    internal double Time;
}

// Destruction is recorded in ZDO, the game's own persistence: one small text
// field on the zone controller.
internal static class DestroyedStore
{
    private const string RecordsKey = "MerchantSignposts.destroyedRecords.v1";

    internal static int Count => ByIdentity.Count + Unidentified.Count;

    internal static bool IsMarked(string identity) => ByIdentity.ContainsKey(identity);

    /// <summary>
    /// The ZNet instance that the in-memory records belong to.
    /// </summary>
    private static ZNet _session;

    // Clears the store; the next Prepare loads the records from the controllers.
    internal static void BeginSession()
    {
        ByIdentity.Clear();
        Unidentified.Clear();
        // Replaced rather than cleared, because it is a read-only view of whatever dictionary
        // Prepare was last given.
        Controllers = new Dictionary<Vector2s, ZDO>();
        Dirty.Clear();
        KnownZones.Clear();
        _sessionStart = true;
    }

    // A new ZNet instance begins a new session.
    private static void Sync()
    {
        if (_session != ZNet.instance)
        {
            _session = ZNet.instance;
            BeginSession();
        }
    }

    internal static bool Record(ZDO piece, double now)
    {
        // Origin falls back to the piece's own position when the key is absent; a duplicate marker
        // returns false and writes nothing.
        Sync();
        var marker = new DestroyedMarker
        {
            Identity = piece.GetString(SignpostBuilder.IdentityKey),
            LocationPrefab = piece.GetString(SignpostBuilder.LocationKey),
            Target = piece.GetVec3(SignpostBuilder.TargetKey, Vector3.zero),
            Origin = piece.GetVec3(SignpostBuilder.OriginKey, piece.GetPosition()),
            Time = now,
        };
        if (!Add(marker))
        {
            return false;
        }

        var canonical = LogLabel(marker);
        MerchantSignpostsPlugin.Log.LogInfo(
            $"[MerchantSignposts] destroyed signpost {canonical} withheld; restoration={MerchantSignpostsPlugin.DestroyedSignRestoration.Value}");

        var zone = ZoneSystem.GetZone(marker.Origin);
        Write(zone);
        return true;
    }

    // The location with the spoke and point of a well-formed identity; a
    // record that does not match that shape shows the location alone.
    internal static string LogLabel(DestroyedMarker marker)
    {
        var label = Merchants.TryFind(marker.LocationPrefab, out var merchant) ? merchant.Label : marker.LocationPrefab;
        // With location prefab Camp, the identity Camp:3:-2/1/4 gives "label spoke 1 point 4";
        // origin coordinates may carry a sign, but spoke and point must be unsigned positive
        // integers.
        var parts = (marker.Identity ?? "").Split('/');
        if (parts.Length != 3)
        {
            return label;
        }

        var origin = parts[0].Split(':');
        if (origin.Length != 3 ||
            origin[0] != marker.LocationPrefab ||
            !int.TryParse(origin[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _) ||
            !int.TryParse(origin[2], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var spoke) ||
            spoke <= 0 ||
            !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var point) ||
            point <= 0)
        {
            return label;
        }

        return $"{label} spoke {spoke.ToString(CultureInfo.InvariantCulture)} point {point.ToString(CultureInfo.InvariantCulture)}";
    }

    private static bool Add(DestroyedMarker marker)
    {
        // Markers with an identity are unique by that identity; markers without one count as
        // duplicates when location, target and origin are all near an existing marker.
        if (marker.Identity.Length > 0)
        {
            if (ByIdentity.ContainsKey(marker.Identity))
            {
                return false;
            }
            ByIdentity[marker.Identity] = marker;
            return true;
        }

        if (Unidentified.Exists(other => other.LocationPrefab == marker.LocationPrefab &&
                Reconciler.Near(other.Target, marker.Target) &&
                Reconciler.Near(other.Origin, marker.Origin)))
        {
            return false;
        }
        Unidentified.Add(marker);
        return true;
    }

    internal static void Prepare(
        IReadOnlyDictionary<Vector2s, ZDO> controllers,
        SignpostPlan terrain,
        out int restored,
        out int pruned)
    {
        Sync();
        restored = 0;
        pruned = 0;
        // Kept for Write, which resolves zones to controllers through this dictionary until the
        // next Prepare or recheck.
        Controllers = controllers;
        var restoration = MerchantSignpostsPlugin.DestroyedSignRestoration.Value;

        // Loading waits until this first Prepare of a session, because only now are the zone
        // controllers known.
        if (_sessionStart)
        {
            _sessionStart = false;
            Load();
            if (restoration == Restoration.NextServerStart)
            {
                restored += RemoveAll(_ => true);
            }
        }

        if (restoration == Restoration.AfterDelay)
        {
            var now = ZNet.instance.GetTimeSeconds();
            // With a delay of 2 hours the threshold is 7200 seconds, so a marker recorded at time
            // 1000 is restored once now reaches 8200.
            var delay = MerchantSignpostsPlugin.DestroyedSignRestorationDelayHours.Value * 3600d;
            restored += RemoveAll(marker => now >= marker.Time + delay);
        }

        // A marker whose camp is no longer found at its target is dropped, whatever the
        // restoration setting.
        pruned += RemoveAll(marker => !Reconciler.CampExists(terrain, marker.LocationPrefab, marker.Target));

        Flush();
    }

    // An unidentified record matching the point is promoted to its identity.
    internal static bool IsWithheld(SignpostPlan.Planned point, Vector3 anchor)
    {
        var identity = SignpostPlan.Identity(point);
        if (ByIdentity.ContainsKey(identity))
        {
            return true;
        }

        // A matching marker has the same location, a target near the point's target, and an origin
        // near either the planned position or the anchor.
        var marker = Unidentified.Find(candidate => Matches(candidate, point, anchor));
        if (marker == null)
        {
            return false;
        }

        Unidentified.Remove(marker);
        marker.Identity = identity;
        ByIdentity[identity] = marker;
        // Marks the zone dirty so the next write stores the marker with its new identity.
        Dirty.Add(ZoneSystem.GetZone(marker.Origin));
        return true;
    }

    private static bool Matches(DestroyedMarker marker, SignpostPlan.Planned point, Vector3 anchor) =>
        marker.LocationPrefab == point.LocationPrefab &&
        Reconciler.Near(marker.Target, point.Target) &&
        (Reconciler.Near(marker.Origin, point.Position) || Reconciler.Near(marker.Origin, anchor));

    private static int RemoveAll(Predicate<DestroyedMarker> match)
    {
        // Matches are gathered first, since removing from ByIdentity while enumerating it would
        // throw.
        var removed = new List<DestroyedMarker>();
        foreach (var marker in ByIdentity.Values)
        {
            if (match(marker))
            {
                removed.Add(marker);
            }
        }
        foreach (var marker in Unidentified)
        {
            if (match(marker))
            {
                removed.Add(marker);
            }
        }

        foreach (var marker in removed)
        {
            if (marker.Identity.Length > 0)
            {
                ByIdentity.Remove(marker.Identity);
            }
            else
            {
                Unidentified.Remove(marker);
            }
            // The origin's zone is marked dirty so that its field is rewritten without the marker.
            Dirty.Add(ZoneSystem.GetZone(marker.Origin));
        }
        return removed.Count;
    }

    // Records of zones the session has already acted on survive the reload
    // from the controllers' text.
    private static void Load()
    {
        // In-memory markers of dirty zones, such as ones recorded before the first Prepare, are
        // kept aside and added back after the stored text; if a stored line has the same identity,
        // Add keeps the stored one.
        var acted = new List<DestroyedMarker>();
        foreach (var marker in ByIdentity.Values)
        {
            if (Dirty.Contains(ZoneSystem.GetZone(marker.Origin)))
            {
                acted.Add(marker);
            }
        }
        foreach (var marker in Unidentified)
        {
            if (Dirty.Contains(ZoneSystem.GetZone(marker.Origin)))
            {
                acted.Add(marker);
            }
        }

        ByIdentity.Clear();
        Unidentified.Clear();
        foreach (var pair in Controllers)
        {
            var text = pair.Value.GetString(RecordsKey);
            // A zone with stored text is remembered so that a later save recheck rewrites it even
            // after all of its markers have gone.
            if (text.Length > 0)
            {
                KnownZones.Add(pair.Key);
            }
            // One marker per line; lines that fail to parse are dropped.
            foreach (var line in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (TryParse(line, out var marker))
                {
                    Add(marker);
                }
            }
        }
        foreach (var marker in acted)
        {
            Add(marker);
        }
    }

    internal static void Flush()
    {
        // Copied first, because Write removes zones from Dirty during the loop.
        foreach (var zone in Dirty.ToList())
        {
            Write(zone);
        }
    }

    // Rewrites every known zone's field before the game saves.
    internal static void RecheckBeforeSave()
    {
        Sync();
        if (ZoneSystem.instance == null || ZDOMan.instance == null)
        {
            return;
        }

        Controllers = PieceIndex.ZoneControllers(ZoneSystem.instance);
        // Checks known zones, dirty zones and the zone of every current marker; a known zone with
        // no markers left is written as empty text.
        var check = new HashSet<Vector2s>(KnownZones);
        check.UnionWith(Dirty);
        foreach (var marker in ByIdentity.Values)
        {
            check.Add(ZoneSystem.GetZone(marker.Origin));
        }
        foreach (var marker in Unidentified)
        {
            check.Add(ZoneSystem.GetZone(marker.Origin));
        }

        var corrected = 0;
        foreach (var zone in check)
        {
            if (Write(zone))
            {
                corrected++;
            }
        }

        MerchantSignpostsPlugin.Log.LogInfo(
            $"[MerchantSignposts] destroyed save recheck: zones checked={check.Count}, zones rewritten={corrected}");
    }

    // Entries of a zone with no live controller stay dirty and are written
    // on its arrival.
    private static bool Write(Vector2s zone)
    {
        KnownZones.Add(zone);
        // Writing needs a controller that ZDOMan still holds under the same uid; otherwise the
        // zone stays dirty and false is returned, as it also is for unchanged text.
        if (!Controllers.TryGetValue(zone, out var controller) ||
            ZDOMan.instance.GetZDO(controller.m_uid) != controller)
        {
            Dirty.Add(zone);
            return false;
        }

        var entries = new List<string>();
        foreach (var marker in ByIdentity.Values)
        {
            if (ZoneSystem.GetZone(marker.Origin) == zone)
            {
                entries.Add(Serialize(marker));
            }
        }
        foreach (var marker in Unidentified)
        {
            if (ZoneSystem.GetZone(marker.Origin) == zone)
            {
                entries.Add(Serialize(marker));
            }
        }
        // Ordinal sorting makes the same set of markers give the same text, so the comparison
        // below skips a write when nothing changed.
        entries.Sort(StringComparer.Ordinal);
        var text = string.Join("\n", entries);
        Dirty.Remove(zone);
        if (controller.GetString(RecordsKey) == text)
        {
            return false;
        }
        controller.SetOwner(ZDOMan.GetSessionID());
        controller.Set(RecordsKey, text);
        return true;
    }

    /// <summary>
    /// Five fields separated by '|'; the strings are Base64 encoded so that '|' and newlines cannot
    /// appear inside them, and "R" keeps numbers round-trippable.
    /// </summary>
    private static string Serialize(DestroyedMarker marker) => string.Join("|",
        Encode(marker.Identity),
        Encode(marker.LocationPrefab),
        Point(marker.Target),
        Point(marker.Origin),
        marker.Time.ToString("R", CultureInfo.InvariantCulture));

    private static bool TryParse(string line, out DestroyedMarker marker)
    {
        marker = null;
        var fields = line.Split('|');
        // Exactly five fields are required; invalid Base64 makes Decode throw FormatException,
        // which is caught, and an empty location is rejected.
        if (fields.Length != 5 ||
            !TryPoint(fields[2], out var target) ||
            !TryPoint(fields[3], out var origin) ||
            !double.TryParse(fields[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var time))
        {
            return false;
        }

        try
        {
            marker = new DestroyedMarker
            {
                Identity = Decode(fields[0]),
                LocationPrefab = Decode(fields[1]),
                Target = target,
                Origin = origin,
                Time = time,
            };
            return marker.LocationPrefab.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Invariant culture keeps the decimal separator a '.', so it never clashes with the ',' that
    /// TryPoint splits on.
    /// </summary>
    private static string Point(Vector3 value) => string.Join(",",
        value.x.ToString("R", CultureInfo.InvariantCulture),
        value.y.ToString("R", CultureInfo.InvariantCulture),
        value.z.ToString("R", CultureInfo.InvariantCulture));

    private static bool TryPoint(string value, out Vector3 point)
    {
        point = default;
        var parts = value.Split(',');
        if (parts.Length != 3 ||
            !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
        {
            return false;
        }

        point = new Vector3(x, y, z);
        return true;
    }

    private static string Encode(string value) =>
        Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? ""));

    private static string Decode(string value) =>
        System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));

    private static readonly Dictionary<string, DestroyedMarker> ByIdentity = new(StringComparer.Ordinal);
    private static readonly List<DestroyedMarker> Unidentified = new();
    private static IReadOnlyDictionary<Vector2s, ZDO> Controllers = new Dictionary<Vector2s, ZDO>();
    private static readonly HashSet<Vector2s> Dirty = new();
    private static readonly HashSet<Vector2s> KnownZones = new();
    private static bool _sessionStart = true;
}

[HarmonyPatch]
internal static class DestructionAttribution
{
    /// <summary>
    /// Uids that this mod is destroying on purpose during the current session.
    /// </summary>
    private static readonly HashSet<ZDOID> Own = new();
    private static ZNet _session;

    // Destroyed by this mod, so it is not recorded as a destruction.
    internal static void Destroy(ZDO zdo)
    {
        // The uid is registered before the destroy, so the prefix below can skip it when the
        // sender is this session.
        Expect(zdo);
        zdo.SetOwner(ZDOMan.GetSessionID());
        ZDOMan.instance.DestroyZDO(zdo);
    }

    // Marks an object this mod is about to destroy.
    internal static void Expect(GameObject go)
    {
        // Objects without a view or a ZDO are ignored.
        var view = go != null ? go.GetComponent<ZNetView>() : null;
        var zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            Expect(zdo);
        }
    }

    private static void Expect(ZDO zdo)
    {
        Sync();
        Own.Add(zdo.m_uid);
    }

    private static void Sync()
    {
        if (_session != ZNet.instance)
        {
            _session = ZNet.instance;
            Own.Clear();
        }
    }

    /// <summary>
    /// Runs before the game handles the RPC, while the ZDOs can still be looked up and their fields
    /// read.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(ZDOMan), "RPC_DestroyZDO")]
    private static void BeforeDestroyZDO(long sender, ZPackage pkg)
    {
        var znet = ZNet.instance;
        if (znet == null || !znet.IsServer() || ZDOMan.instance == null)
        {
            return;
        }
        Sync();
        // The read position is restored in finally, so the game's own handler reads the package
        // from its start even if parsing throws.
        var pos = pkg.GetPos();
        var changed = false;
        try
        {
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var uid = pkg.ReadZDOID();
                // Only this session's own expected destroys are skipped; the same uid sent by
                // another peer is still recorded.
                if (sender == ZDOMan.GetSessionID() && Own.Contains(uid))
                {
                    continue;
                }
                var zdo = ZDOMan.instance.GetZDO(uid);
                if (zdo != null && Reconciler.PlannedPiece(zdo) &&
                    !zdo.GetBool(SignpostBuilder.RetiredKey))
                {
                    // Becomes true if any piece in the package was newly recorded.
                    changed |= DestroyedStore.Record(zdo, znet.GetTimeSeconds());
                }
            }
        }
        catch (Exception ex)
        {
            MerchantSignpostsPlugin.Log.LogWarning(
                $"[MerchantSignposts] could not attribute a destruction: {ex.Message}");
        }
        finally
        {
            pkg.SetPos(pos);
        }
        if (changed)
        {
            // A single sweep request covers the whole package.
            Reconciler.RequestSweep();
        }
    }
}
