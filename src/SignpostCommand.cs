/*
 * A Harmony postfix on Terminal.InitTerminal registers a "signpost" console command once. Run
 * refuses non-hosts, then handles three forms: "sweep" asks the Reconciler for a placement sweep;
 * "plan <merchant>" prints planned and resolved positions plus rejection tallies for one merchant;
 * otherwise "<merchant> [x z]" places a manual signpost at the local player. That signpost points
 * either at the typed coordinates or at the merchant's nearest known instance. Merchant names may
 * span several words, so the longest matching run of words is taken as the name and the remaining
 * words as coordinates.
 */
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts;

// Host command: signpost <merchant> [x z]
// Omitting the position uses the nearest known instance of that merchant.
[HarmonyPatch(typeof(Terminal), "InitTerminal")]
internal static class SignpostCommand
{
    /// <summary>
    /// Keeps a second InitTerminal call from registering the command again.
    /// </summary>
    private static bool _registered;

    private static void Postfix()
    {
        if (_registered) { return; }
        _registered = true;
        new Terminal.ConsoleCommand(
            "signpost",
            "signpost <merchant> [x z] | sweep | plan <merchant> (host only; multi-word names need no quotes)",
            Run,
            true, false, false, false, false, false, null, false, false, false);
    }

    private static void Run(Terminal.ConsoleEventArgs args)
    {
        Terminal output = args.Context;
        // The host check comes first, so every form of the command is host-only.
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            output.AddString("signpost: only the host can place signposts");
            return;
        }
        // Sweep is handled before the local-player check, so it does not need a player.
        if (args.Length >= 2 && InvariantNumbers.IsSubcommand(args[1], "sweep"))
        {
            Reconciler.RequestSweep(false);
            output.AddString("signpost: sweep requested (requires WorldPlacement and valid Placement settings); see server log");
            return;
        }
        Player player = Player.m_localPlayer;
        if (player == null) { output.AddString("signpost: no local player"); return; }

        // Plan needs a name after "plan"; a bare "signpost plan" falls through and is parsed as a
        // merchant called "plan".
        if (args.Length >= 3 && InvariantNumbers.IsSubcommand(args[1], "plan"))
        {
            if (!TryParseMerchant(args, 2, out Merchants.Merchant selected, out _))
            {
                output.AddString("signpost: unknown merchant '" + Join(args, 2, args.Length) + "'");
                return;
            }
            SignpostPlan plan = SignpostPlan.Get();
            if (plan == null) { output.AddString("signpost: locations not ready"); return; }
            // Planned positions for this merchant, sorted nearest to the player first by squared
            // distance; only the first five are printed below.
            var merchants = plan.All.FindAll(p => p.LocationPrefab == selected.LocationPrefab);
            Vector3 from = player.transform.position;
            merchants.Sort((a, b) =>
            {
                Vector3 ad = a.Position - from, bd = b.Position - from;
                return ad.sqrMagnitude.CompareTo(bd.sqrMagnitude);
            });
            output.AddString($"signpost: seed={WorldGenerator.instance.GetSeed()}, "
                + $"{selected.Label}: {merchants.Count} terrain-plan positions");
            if (!plan.Valid) { output.AddString("  placement paused: invalid Placement settings"); }
            // The tally explains why candidates were rejected.
            if (plan.Tallies.TryGetValue(selected.LocationPrefab, out SignpostPlan.Tally tally))
            {
                // Name the biome that eliminated instances, not just how many.
                var names = new System.Collections.Generic.List<string>();
                // Biome entries are printed as key=value and sorted alphabetically, so the line's
                // order is stable.
                foreach (var pair in tally.BiomeNames) { names.Add($"{pair.Key}={pair.Value}"); }
                names.Sort();
                output.AddString($"  candidates={tally.Candidates} rejected: biome={tally.Biome} ({string.Join(", ", names)}) "
                    + $"water={tally.Water} (submerged={tally.Submerged}) near-location={tally.Obstructed} "
                    + $"same-merchant={tally.SameMerchant} near-sign={tally.Spacing}; accepted={tally.Accepted}");
            }
            else { output.AddString("  no reserved instance of " + selected.LocationPrefab + " in this world"); }
            for (int i = 0; i < System.Math.Min(5, merchants.Count); i++)
            {
                var item = merchants[i];
                output.AddString($"  terrain {item.Position} -> {item.PointingTarget} (camp {item.Target})");
            }
            // Null until a sweep has resolved the layout, in which case only the terrain plan is
            // shown.
            ResolvedSignpostPlan resolved = Reconciler.LastResolved;
            if (resolved != null)
            {
                var items = resolved.All.FindAll(p => p.LocationPrefab == selected.LocationPrefab);
                var decisions = new System.Collections.Generic.List<PlacementDecision>();
                foreach (var decision in resolved.Decisions.Values)
                {
                    if (decision.LocationPrefab == selected.LocationPrefab) { decisions.Add(decision); }
                }
                // A placed decision counts as relocated when DistanceSquared between its position
                // and anchor is at least 1.0; pending, omitted and retained-obstructed are plain
                // outcome counts.
                output.AddString($"  resolved={items.Count}, relocated={decisions.FindAll(d => d.Outcome == ResolvedOutcome.Placed && SignpostPlan.DistanceSquared(d.Position, d.Anchor) >= 1.0).Count}, "
                    + $"pending={decisions.FindAll(d => d.Outcome == ResolvedOutcome.Pending).Count}, "
                    + $"omitted={decisions.FindAll(d => d.Outcome == ResolvedOutcome.Omitted).Count}, "
                    + $"retained-obstructed={decisions.FindAll(d => d.Outcome == ResolvedOutcome.RetainedObstructed).Count}");
                for (int i = 0; i < System.Math.Min(5, items.Count); i++)
                {
                    var item = items[i];
                    output.AddString($"  resolved {item.Position} -> {item.PointingTarget} (camp {item.Target})");
                }
            }
            else { output.AddString("  resolved layout not available until the next placement sweep"); }
            return;
        }

        // args[0] is the command word, so fewer than two arguments means no merchant was given.
        if (args.Length < 2)
        {
            output.AddString("usage: signpost <merchant> [x z]");
            return;
        }
        // A merchant name contains spaces, so resolve the longest known name
        // starting at the second word instead of trusting a token count.
        if (!TryParseMerchant(args, 1, out Merchants.Merchant merchant, out int next))
        {
            output.AddString($"signpost: unknown merchant '{Join(args, 1, args.Length)}'; see the Merchants table in the config");
            return;
        }

        // Words after the matched name; with none, the nearest-instance branch below runs only if
        // TryCoordinates accepts the empty list.
        var rest = new System.Collections.Generic.List<string>();
        for (int i = next; i < args.Length; i++) { rest.Add(args[i]); }
        if (!InvariantNumbers.TryCoordinates(rest.ToArray(), out float x, out float z))
        {
            output.AddString($"signpost: cannot read coordinates '{string.Join(" ", rest)}'; use two numbers such as 1200.5 -300");
            return;
        }

        Vector3 playerPos = player.transform.position;
        Vector3 target;
        if (rest.Count == 0)
        {
            // Uses the instance nearest the player and reports whether it is placed and how many
            // instances remain; the "(committed, unspawned)" note is added only when one remains
            // and it is not placed.
            if (!Merchants.TryNearestInstance(merchant.LocationPrefab, playerPos, out target, out bool placed, out int remaining))
            {
                output.AddString($"signpost: no reserved instance of {merchant.LocationPrefab} in this world");
                return;
            }
            output.AddString($"signpost: {merchant.Label} nearest instance at ({target.x:F0}, {target.z:F0}), "
                + $"{Vector3.Distance(playerPos, target):F0} m away, placed={placed}, instances remaining={remaining}"
                + (remaining == 1 && !placed ? " (committed, unspawned)" : ""));
        }
        else { target = new Vector3(x, playerPos.y, z); }

        // Ground height is the floor found under the player, or the player's own height when
        // ZoneSystem is missing or finds none.
        float groundY = playerPos.y;
        if (ZoneSystem.instance != null && ZoneSystem.instance.FindFloor(playerPos, out float floor)) { groundY = floor; }

        string text = Merchants.SignText(merchant.LocationPrefab, merchant.Label);
        // The signpost stands at the player's position, flagged manual, with no identity or
        // clearance anchor.
        if (SignpostBuilder.TryPlace(playerPos, groundY, target, merchant.LocationPrefab, text,
                manual: true, out var result))
        {
            output.AddString($"signpost: placed '{text}' pointing {result.SignRotation.eulerAngles.y:F0} deg "
                             + $"(pole {result.PolePosition.y:F2}, sign {result.SignPosition.y:F2})");
        }
        else { output.AddString("signpost: placement failed; see the BepInEx log"); }
    }

    // Longest known merchant name, so that "Bog Witch" matches before "Bog".
    private static bool TryParseMerchant(Terminal.ConsoleEventArgs args, int start, out Merchants.Merchant merchant, out int next)
    {
        // Tries the longest span first; for "signpost Bog Witch 100 200" it tests "Bog Witch 100
        // 200" and "Bog Witch 100" before "Bog Witch" matches, leaving next=3 so the coordinates
        // are "100 200".
        for (int end = args.Length; end > start; end--)
        {
            if (Merchants.TryFind(Join(args, start, end), out merchant)) { next = end; return true; }
        }
        merchant = default;
        next = start;
        return false;
    }

    /// <summary>
    /// Joins args[start] up to but not including args[end] with single spaces; an empty range gives
    /// an empty string.
    /// </summary>
    private static string Join(Terminal.ConsoleEventArgs args, int start, int end)
    {
        var parts = new string[end - start];
        for (int i = start; i < end; i++) { parts[i - start] = args[i]; }
        return string.Join(" ", parts);
    }
}
