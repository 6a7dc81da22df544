/*
 * Parses the mod's comma-separated name=value settings into merchant, placement, colour and
 * post-prefab tables, and answers sign questions from them. Merchants holds static state that is
 * built lazily. Refresh waits until the zone system has generated locations, then keeps only the
 * Merchants.Table entries that name real location prefabs. Later tables are checked against those
 * merchant prefab names. MerchantSettings does the parsing, caches each result by its inputs and
 * deduplicates warnings, so repeated refreshes stay quiet. Reset drops all of this, and the next
 * Refresh rebuilds it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts;

internal static class InvariantNumbers
{
    /// <summary>
    /// The "R" round-trip format with the invariant culture gives text that parses back to the same
    /// float in any player locale.
    /// </summary>
    internal static string Format(float value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Example: prefab "X" with x 12 and z -5 gives "X:12:-5".
    /// </summary>
    internal static string InstanceIdentity(string prefab, int x, int z) => prefab + ":" + x.ToString(CultureInfo.InvariantCulture) + ":" + z.ToString(CultureInfo.InvariantCulture);
    internal static bool IsSubcommand(string word, string command) => string.Equals(word, command, StringComparison.OrdinalIgnoreCase);
    internal static bool TryCoordinates(string[] words, out float x, out float z)
    {
        // An empty argument list succeeds with both coordinates zero. Otherwise exactly two finite
        // invariant-culture numbers are required, so one or three words, NaN or infinity all fail.
        x = z = 0;
        if (words.Length == 0) return true;
        return words.Length == 2 && float.TryParse(words[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
            && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z) && !float.IsNaN(x) && !float.IsInfinity(x) && !float.IsNaN(z) && !float.IsInfinity(z);
    }
}

/// <summary>
/// Static merchant list and table state shared by every caller; nothing here is built until Refresh
/// sees generated locations.
/// </summary>
internal static class Merchants
{
    internal struct Merchant { public string LocationPrefab, Label; }
    /// <summary>
    /// Null until the first successful Refresh, and again after Reset; Names yields nothing while
    /// it is null.
    /// </summary>
    private static List<Merchant> _merchants;
    private static MerchantSettings _settings = NewSettings();
    /// <summary>
    /// Snapshot of the four placement settings taken on the first build. ParsePairs substitutes
    /// these values for any table text it is given under those names, so later edits to them take
    /// effect only after Reset.
    /// </summary>
    private static readonly Dictionary<string, string> PlacementTables = new Dictionary<string, string>();
    /// <summary>
    /// Kept apart from MerchantSettings' own warning set; WarnOnce logs each distinct message a
    /// single time until Reset.
    /// </summary>
    private static readonly HashSet<string> ParserWarnings = new HashSet<string>();
    private static MerchantSettings NewSettings() => new MerchantSettings(m => MerchantSignpostsPlugin.Log.LogWarning(m));
    internal static void WarnOnce(string message) { if (ParserWarnings.Add(message)) MerchantSignpostsPlugin.Log.LogWarning(message); }
    /// <summary>
    /// A new MerchantSettings discards the parse cache, its warning memory and the last validated
    /// post key together.
    /// </summary>
    internal static void Reset() { _settings = NewSettings(); _merchants = null; PlacementTables.Clear(); ParserWarnings.Clear(); }
    private static IEnumerable<string> Names() { if (_merchants != null) foreach (var entry in _merchants) yield return entry.LocationPrefab; }

    internal static void Refresh()
    {
        var zones = ZoneSystem.instance;
        // Before locations exist there are no prefab names to check against, so the whole call
        // does nothing and _merchants stays null.
        if (zones == null || !zones.LocationsGenerated) return;
        // The merchant list and the placement snapshot are built once; only the colour and pole
        // tables are re-read on every call.
        if (_merchants == null)
        {
            var all = new List<string>();
            foreach (var location in zones.m_locations) all.Add(location.m_prefabName);
            _merchants = new List<Merchant>();
            // Names are checked against every location prefab and the last duplicate wins, so
            // entries for unknown locations are dropped with a warning.
            foreach (var pair in _settings.Pairs(MerchantSignpostsPlugin.MerchantTable.Value, "Merchants.Table", all, false, false))
                _merchants.Add(new Merchant { LocationPrefab = pair.Key, Label = pair.Value });
            PlacementTables["trail"] = MerchantSignpostsPlugin.Trails.Value;
            PlacementTables["water margin"] = MerchantSignpostsPlugin.WaterMargins.Value;
            PlacementTables["same-merchant keep-out"] = MerchantSignpostsPlugin.SameMerchantKeepOuts.Value;
            PlacementTables["biome"] = MerchantSignpostsPlugin.Biomes.Value;
            // The parse results are thrown away. By this point _merchants is set, so each name is
            // checked against the merchant list.
            foreach (var table in PlacementTables) ParsePairs(table.Value, table.Key); // warn about selectors matching no merchant
        }
        ParsePairs(MerchantSignpostsPlugin.TextColors.Value, "TextColors"); // warns about names matching no merchant; colour warnings come from Pairs itself
        var poles = ParsePairs(MerchantSignpostsPlugin.PolePrefabs.Value, "PolePrefabs");
        // Post existence is checked only when ZNetScene exists; with a null check function
        // ValidatePosts returns at once.
        _settings.ValidatePosts(MerchantSignpostsPlugin.PolePrefab.Value, poles, Names(), ZNetScene.instance == null ? (Func<string, bool>)null : name => ZNetScene.instance.GetPrefab(name) != null);
    }

    /// <summary>
    /// Returns a copy, so callers may change the list without touching the cached merchants; the
    /// list is empty before locations are generated.
    /// </summary>
    internal static List<Merchant> Parse(string table) { Refresh(); return _merchants != null ? new List<Merchant>(_merchants) : new List<Merchant>(); }
    /// <summary>
    /// Maps the internal table name to its setting name for warnings. Names are checked against
    /// merchants only once the list exists. TextColors and PolePrefabs keep the first duplicate,
    /// and only TextColors validates colour values.
    /// </summary>
    internal static List<KeyValuePair<string, string>> ParsePairs(string table, string what) { if (PlacementTables.TryGetValue(what, out var bound)) table = bound; var warning = what == "trail" ? "Trails" : what == "water margin" ? "WaterMargins" : what == "same-merchant keep-out" ? "SameMerchantKeepOuts" : what == "biome" ? "Biomes" : what; return _settings.Pairs(table, warning, _merchants == null ? (IEnumerable<string>)null : Names(), what == "TextColors" || what == "PolePrefabs", what == "TextColors"); }
    // Lookup is case-insensitive on the prefab name only — Merchants.Table labels are never matched.
    private static string Lookup(string table, string what, string locationPrefab) { Refresh(); foreach (var pair in ParsePairs(table, what)) if (string.Equals(pair.Key, locationPrefab, StringComparison.OrdinalIgnoreCase)) return pair.Value; return null; }
    /// <summary>
    /// Falls back to the single PolePrefab setting when no override names this prefab.
    /// </summary>
    internal static string PoleFor(string locationPrefab) => Lookup(MerchantSignpostsPlugin.PolePrefabs.Value, "PolePrefabs", locationPrefab) ?? MerchantSignpostsPlugin.PolePrefab.Value;
    /// <summary>
    /// The set is ordinal, so post names differing only in case stay as separate entries.
    /// </summary>
    internal static HashSet<string> PolePrefabs() { var prefabs = new HashSet<string>(StringComparer.Ordinal) { MerchantSignpostsPlugin.PolePrefab.Value }; foreach (var pair in ParsePairs(MerchantSignpostsPlugin.PolePrefabs.Value, "PolePrefabs")) prefabs.Add(pair.Value); return prefabs; }
    internal static string SignText(string locationPrefab, string label) => ColoredText(locationPrefab, label, MerchantSignpostsPlugin.TextTemplate.Value);
    internal static string RetiredText(string locationPrefab, string label) => ColoredText(locationPrefab, label, MerchantSignpostsPlugin.RetiredTextTemplate.Value);
    private static string ColoredText(string locationPrefab, string label, string template)
    {
        // Example: template "Go {merchant}" with label "Trader" and colour "#ff0" yields
        // "<color=#ff0>Go Trader</color>"; with no colour entry the text is not wrapped.
        var text = template.Replace("{merchant}", label);
        var color = Lookup(MerchantSignpostsPlugin.TextColors.Value, "TextColors", locationPrefab);
        return string.IsNullOrEmpty(color) ? text : "<color=" + color + ">" + text + "</color>";
    }

    // Label lookup by exact locationPrefab, from the last table state the mod validated.
    internal static bool TryLabel(string locationPrefab, out string label)
    {
        // Uses an exact ordinal comparison, unlike Lookup and TryFind, so a prefab differing only
        // in case is not found.
        label = null;
        foreach (var entry in Parse(MerchantSignpostsPlugin.MerchantTable.Value))
            if (entry.LocationPrefab == locationPrefab) label = entry.Label;
        return label != null;
    }


    // ---------------------------------------------------------------------------------------------
    // Board semantics. Only reads the board's ZDO.
    // ---------------------------------------------------------------------------------------------

    internal static string ExpectedText(ZDO board)
    {
        // A retired board still gets text after its merchant has left the table, using the stored
        // prefab name as its label; an unretired board for an unknown merchant yields null.
        var locationPrefab = board.GetString(SignpostBuilder.LocationKey);
        var known = TryLabel(locationPrefab, out var label);
        if (board.GetBool(SignpostBuilder.RetiredKey))
            return RetiredText(locationPrefab, label ?? locationPrefab);
        if (!known) return null;
        return SignText(locationPrefab, label);
    }

    // Strict match (case-insensitive) against either the location prefab name or the display label.
    internal static bool TryFind(string nameOrLabel, out Merchant merchant)
    {
        // The first entry matching either its prefab or its label is returned, so a label that
        // equals another merchant's prefab name resolves in table order.
        foreach (var entry in Parse(MerchantSignpostsPlugin.MerchantTable.Value))
            if (string.Equals(entry.LocationPrefab, nameOrLabel, StringComparison.OrdinalIgnoreCase) || string.Equals(entry.Label, nameOrLabel, StringComparison.OrdinalIgnoreCase))
            { merchant = entry; return true; }
        merchant = default(Merchant); return false;
    }

    internal static bool TryNearestInstance(string locationPrefab, Vector3 from, out Vector3 position, out bool placed, out int remaining)
    {
        // remaining counts every instance of this prefab, placed or not; position and placed
        // describe only the closest one.
        position = Vector3.zero; placed = false; remaining = 0;
        var zones = ZoneSystem.instance;
        if (zones == null) return false;
        // Ties keep the earlier instance, because only a strictly smaller distance replaces the
        // best; false is returned when no instance matches.
        var best = float.MaxValue; var found = false;
        foreach (var pair in zones.m_locationInstances)
        {
            var location = pair.Value;
            if (location.m_location == null || location.m_location.m_prefabName != locationPrefab) continue;
            remaining++;
            var distance = Vector3.Distance(from, location.m_position);
            if (distance < best) { best = distance; position = location.m_position; placed = location.m_placed; found = true; }
        }
        return found;
    }
}

/// <summary>
/// Parses setting tables and validates post prefabs, routing every warning through the callback
/// given at construction.
/// </summary>
internal sealed class MerchantSettings
{
    private readonly Action<string> _warning;
    private string _lastPosts;
    private readonly HashSet<string> _warned = new HashSet<string>(StringComparer.Ordinal);
    /// <summary>
    /// Parse results keyed by every input that affects them; callers always receive copies, so the
    /// cached lists are never changed.
    /// </summary>
    private readonly Dictionary<string, List<KeyValuePair<string, string>>> _cache = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
    internal MerchantSettings(Action<string> warning) { _warning = warning; }
    internal void Reset() { _warned.Clear(); _cache.Clear(); _lastPosts = null; }

    // Duplicate resolution is deterministic: last entry wins, or the first one when firstWins is set.
    // known==null means "no game data yet": keep raw names, valid & unique only.
    internal List<KeyValuePair<string, string>> Pairs(string raw, string table, IEnumerable<string> known, bool firstWins = false, bool colors = false)
    {
        // Known names are matched case-insensitively and resolve to the first spelling seen, so
        // stored entries carry the game's spelling.
        var knownLookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (known != null) foreach (var name in known) if (!knownLookup.ContainsKey(name)) knownLookup.Add(name, name);
        var sortedNames = new List<string>(knownLookup.Values); sortedNames.Sort(StringComparer.Ordinal);
        // The cache key joins the table, raw text, both flags and the sorted known names, with "*"
        // for no known names, so a changed merchant list misses the cache.
        var key = table + "\0" + raw + "\0" + firstWins + "\0" + colors + "\0" + (known == null ? "*" : string.Join("\0", sortedNames));
        if (_cache.TryGetValue(key, out var cached)) return new List<KeyValuePair<string, string>>(cached);
        var result = new List<KeyValuePair<string, string>>();
        var index = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var piece in (raw ?? "").Split(','))
        {
            var item = piece.Trim();
            if (item.Length == 0) continue;
            // Only the first '=' splits, so a value may itself contain '='; an item without '=' is
            // malformed.
            var eq = item.IndexOf('=');
            var name = eq < 0 ? "" : item.Substring(0, eq).Trim();
            var value = eq < 0 ? "" : item.Substring(eq + 1).Trim();
            if (name.Length == 0 || value.Length == 0) { Warn(raw, table, "ignoring malformed " + table + " entry '" + item + "'"); continue; }
            if (known != null)
            {
                if (!knownLookup.TryGetValue(name, out var resolved))
                { Warn(raw, table, "ignoring " + table + " name '" + name + "': no matching " + (table == "Merchants.Table" ? "game location" : "merchant")); continue; }
                name = resolved;
            }
            // Duplicates are found case-insensitively. Example with last-wins and no known names:
            // "A=1, a=2" overwrites slot 0 and yields the single pair (a, 2) in A's position.
            var duplicate = index.TryGetValue(name, out var at);
            if (duplicate)
            {
                Warn(raw, table, "duplicate " + table + " name '" + name + "': " + (firstWins ? "first entry wins" : "last entry wins"));
                if (firstWins) continue;
            }
            // With first-wins, a rejected first colour still claims its name through index -1, so
            // later duplicates are skipped and the vanilla colour stays.
            if (colors && !ValidColor(value)) { Warn(raw, table, "ignoring invalid " + table + " colour '" + value + "' for '" + name + "'; using vanilla colour"); if (firstWins && !duplicate) index.Add(name, -1); continue; }
            var entry = new KeyValuePair<string, string>(name, value);
            // at is -1 only under first-wins, where duplicates have already moved to the next
            // item, so the replace branch always has a real slot.
            if (duplicate && at >= 0) result[at] = entry;
            else { index[name] = result.Count; result.Add(entry); }
        }
        _cache.Add(key, result);
        return new List<KeyValuePair<string, string>>(result);
    }

    /// <summary>
    /// Deduplicated per table, raw text and message, so the same problem in an unchanged setting is
    /// logged once for each MerchantSettings.
    /// </summary>
    private void Warn(string raw, string table, string message) { if (_warned.Add(table + "\0" + raw + "\0" + message)) _warning("[MerchantSignposts] " + message); }

    // Validate the effective post choices once per settings value. Missing custom prefabs leave existing signposts
    // standing but prevent new ones, naming the merchants/overrides involved.
    internal void ValidatePosts(string defaultPost, List<KeyValuePair<string, string>> overrides, IEnumerable<string> merchants, Func<string, bool> exists)
    {
        if (exists == null) return;
        var required = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        required[defaultPost] = new List<string>();
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var key = defaultPost;
        // The key collects the default, every override and every merchant; a later override with
        // the same name replaces an earlier one in map.
        foreach (var pair in overrides) { map[pair.Key] = pair.Value; key += "\0" + pair.Key + "=" + pair.Value; if (!required.ContainsKey(pair.Value)) required[pair.Value] = new List<string>(); }
        // Merchants without an override are listed under the default post. Every override value
        // was already added to required, so the lookup always finds a list.
        foreach (var merchant in merchants) { if (!map.TryGetValue(merchant, out var post)) post = defaultPost; required[post].Add(merchant); key += "\0merchant=" + merchant; }
        // An unchanged combination returns before any prefab lookups.
        if (_lastPosts == key) return; _lastPosts = key;
        // The key also serves as Warn's raw text, so a warning appears again only for a
        // combination not seen before.
        foreach (var post in required)
            if (!exists(post.Key))
                Warn(key, "PolePrefab/PolePrefabs", "unknown post prefab '" + post.Key + "' in PolePrefab/PolePrefabs; affected merchants: " + (post.Value.Count == 0 ? "none" : string.Join(", ", post.Value)) + ". Existing signposts stay standing; no new signposts will be built for these merchants until corrected.");
    }

    // color: '#' followed by 3, 4, 6 or 8 hex digits, or one of the named colours (case-insensitive).
    internal static bool ValidColor(string value)
    {
        if (string.IsNullOrEmpty(value)) return false;
        if (value[0] == '#')
        {
            var digits = value.Length - 1;
            // Example: "#12345" has five digits and fails, while "#abcd" has four and passes.
            if (digits != 3 && digits != 4 && digits != 6 && digits != 8) return false;
            for (var i = 1; i < value.Length; i++)
            {
                var c = value[i];
                if (!(c >= '0' && c <= '9') && !(c >= 'a' && c <= 'f') && !(c >= 'A' && c <= 'F')) return false;
            }
            return true;
        }
        // Names are compared lower-cased, so "Red" and "RED" both pass.
        switch (value.ToLowerInvariant())
        {
            case "red": case "lightblue": case "blue": case "grey": case "black":
            case "green": case "white": case "orange": case "purple": case "yellow": return true;
            default: return false;
        }
    }
}
