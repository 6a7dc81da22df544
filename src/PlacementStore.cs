/*
 * Persists per-location placement decisions in zone-controller objects, with one newline-separated
 * text block per zone stored under RecordsKey. Load reads those blocks from the controllers only
 * once per network session and caches them in the static _values. It writes them back to the
 * controllers and parses each line into a record keyed by identity. Callers then change records
 * through Put and PruneExcept and call Flush, which serializes records back into the zone of each
 * record's anchor. RecheckBeforeSave applies the cached blocks again to freshly looked-up
 * controllers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MerchantSignposts
{
    internal sealed class PlacementStore
    {
        private const string RecordsKey = "MerchantSignposts.placementRecords.v1";
        /// <summary>
        /// Network instance the static cache belongs to; Sync compares it with the current one.
        /// </summary>
        private static ZNet _session;
        /// <summary>
        /// Last known block per zone, shared by every store in the session; null means the blocks
        /// have not been read yet.
        /// </summary>
        private static Dictionary<Vector2s, string> _values;
        /// <summary>
        /// Ordinal keys; a later line with the same identity replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, PlacementDecision> _records = new Dictionary<string, PlacementDecision>(StringComparer.Ordinal);
        private IReadOnlyDictionary<Vector2s, ZDO> _controllers = new Dictionary<Vector2s, ZDO>();

        internal static PlacementStore Load(ZoneSystem zones)
        {
            var store = new PlacementStore();
            // Without a zone system, a controller prefab or a ZDO manager the store is empty and
            // has no controllers, so Flush writes nothing.
            if (zones == null || zones.m_zoneCtrlPrefab == null || ZDOMan.instance == null) return store;
            store._controllers = PieceIndex.ZoneControllers(zones);
            Sync();
            // Only the first Load in a session reads controllers; empty strings are skipped, so
            // zones without records stay out of the cache.
            if (_values == null)
            {
                _values = new Dictionary<Vector2s, string>();
                foreach (var controller in store._controllers)
                {
                    var value = controller.Value.GetString(RecordsKey, "");
                    if (value.Length > 0) _values[controller.Key] = value;
                }
            }

            foreach (var pair in _values)
            {
                // Write only touches a controller whose stored block differs, so this restores
                // cached blocks onto controllers that lost them.
                Write(store._controllers, pair.Key, pair.Value);
                // Empty lines are dropped and malformed lines are skipped silently.
                foreach (var line in pair.Value.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    if (TryParse(line, out var record)) store._records[record.Identity] = record;
            }
            return store;
        }

        internal IReadOnlyDictionary<Vector2s, ZDO> Controllers { get { return _controllers; } }
        internal IEnumerable<PlacementDecision> Records { get { return _records.Values; } }

        internal bool HasController(Vector3 anchor)
        {
            return _controllers.ContainsKey(ZoneSystem.GetZone(anchor));
        }

        internal bool TryGet(string identity, out PlacementDecision decision)
        {
            return _records.TryGetValue(identity, out decision);
        }

        internal void Put(PlacementDecision decision)
        {
            _records[decision.Identity] = decision;
        }

        internal void PruneExcept(HashSet<string> identities)
        {
            // Keys are collected first because the dictionary cannot change while it is being
            // enumerated.
            var removing = new List<string>();
            foreach (var key in _records.Keys) if (!identities.Contains(key)) removing.Add(key);
            foreach (var key in removing) _records.Remove(key);
        }

        internal void Flush()
        {
            var grouped = new Dictionary<Vector2s, List<string>>();
            foreach (var record in _records.Values)
            {
                var zone = ZoneSystem.GetZone(record.Anchor);
                if (!grouped.TryGetValue(zone, out List<string> list)) grouped[zone] = list = new List<string>();
                list.Add(Serialize(record));
            }
            // Cached zones are added so that a zone whose records were all pruned gets an empty
            // block written, which clears it.
            var zones = new HashSet<Vector2s>(grouped.Keys);
            if (_values != null) zones.UnionWith(_values.Keys);
            foreach (var zone in zones)
            {
                // Zones without a loaded controller are neither cached nor written.
                if (!_controllers.TryGetValue(zone, out ZDO controller)) continue;
                if (!grouped.TryGetValue(zone, out List<string> list)) list = new List<string>();
                // Sorting makes the text independent of dictionary order, so unchanged records
                // give an identical block and Write skips the controller.
                list.Sort(StringComparer.Ordinal);
                var value = string.Join("\n", list.ToArray());
                _values[zone] = value;
                Write(_controllers, zone, value);
            }
        }

        private static void Sync()
        {
            // The same network instance keeps the cache; a new one drops it so the next Load
            // rereads the controllers.
            if (ReferenceEquals(_session, ZNet.instance)) return;
            _session = ZNet.instance;
            _values = null;
        }

        internal static void RecheckBeforeSave()
        {
            Sync();
            // Nothing cached yet means nothing to restore.
            if (_values == null || ZoneSystem.instance == null || ZDOMan.instance == null) return;
            var controllers = PieceIndex.ZoneControllers(ZoneSystem.instance);
            var repaired = 0;
            foreach (var pair in _values) if (Write(controllers, pair.Key, pair.Value)) repaired++;
            MerchantSignpostsPlugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture, "[MerchantSignposts] placement save recheck: zones checked={0}, zones rewritten={1}", _values.Count, repaired));
        }

        private static bool Write(IReadOnlyDictionary<Vector2s, ZDO> controllers, Vector2s zone, string value)
        {
            // Returns false for a zone without a controller, for a controller that is no longer
            // the object the ZDO manager holds under its id, and for a block that is already
            // equal; true only when it wrote.
            if (!controllers.TryGetValue(zone, out ZDO controller) || !ReferenceEquals(ZDOMan.instance.GetZDO(controller.m_uid), controller) || controller.GetString(RecordsKey, "") == value) return false;
            controller.SetOwner(ZDOMan.GetSessionID());
            controller.Set(RecordsKey, value);
            return true;
        }

        private static string Serialize(PlacementDecision record)
        {
            // Nine fields joined by '|'. The three strings are Base64, so they can never contain
            // '|' or a newline, the field and record separators. The outcome is written as an
            // invariant integer and the flags as 1 or 0.
            return string.Join("|", new[]
            {
                Encode(record.Identity), Encode(record.LocationPrefab), Encode(record.Fingerprint), ((int)record.Outcome).ToString(CultureInfo.InvariantCulture), record.Found ? "1" : "0", record.Retired ? "1" : "0",
                Point(record.Target), Point(record.Anchor), Point(record.Position)
            });
        }

        private static bool TryParse(string line, out PlacementDecision record)
        {
            record = null;
            var parts = line.Split('|');
            // Rejects a line unless it has exactly nine fields, an outcome from 0 to 3, and three
            // points that parse.
            if (parts.Length != 9 || !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int outcome) || !TryPoint(parts[6], out Vector3 target) || !TryPoint(parts[7], out Vector3 anchor) || !TryPoint(parts[8], out Vector3 position) || outcome < 0 || outcome > 3) return false;
            try
            {
                record = new PlacementDecision
                {
                    Identity = Decode(parts[0]),
                    LocationPrefab = Decode(parts[1]),
                    Fingerprint = Decode(parts[2]),
                    Outcome = (ResolvedOutcome)outcome,
                    Found = parts[4] == "1",
                    Retired = parts[5] == "1",
                    Target = target,
                    Anchor = anchor,
                    Position = position
                };
                // Bad Base64 throws FormatException below. An empty identity, which is what Encode
                // gives for null, is also rejected.
                return record.Identity.Length != 0;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static string Point(Vector3 value)
        {
            // "R" round-trips each float, and invariant culture keeps '.' decimals so ',' stays a
            // pure separator.
            return string.Join(",", new[]
            {
                value.x.ToString("R", CultureInfo.InvariantCulture), value.y.ToString("R", CultureInfo.InvariantCulture), value.z.ToString("R", CultureInfo.InvariantCulture)
            });
        }

        private static bool TryPoint(string value, out Vector3 point)
        {
            point = default(Vector3);
            var parts = value.Split(',');
            if (parts.Length != 3 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)) return false;
            point = new Vector3(x, y, z);
            return true;
        }

        private static string Encode(string value)
        {
            // Null encodes the same as an empty string.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value ?? ""));
        }

        private static string Decode(string value)
        {
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
