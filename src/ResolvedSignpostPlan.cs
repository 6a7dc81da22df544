/*
 * Turns each terrain-valid signpost request into a placement decision and collects the posts that
 * will actually be built. Build makes one work item per planned point, pairing it with any
 * existing board and any matching stored decision. It ranks the items so held spots and found
 * boards claim first, then resolves them in that order, and each placed or standing post reserves
 * its position against later ones. A static omission cache lets an unchanged failed search be
 * skipped on a later build. Finally, posts on the same route are chained toward their target and
 * grouped by zone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace MerchantSignposts
{
    // One attempt to realize a complete set of terrain-valid requests.
    internal sealed class ResolvedSignpostPlan
    {
        /// <summary>
        /// Posts that resolved as Placed and could be relocated, in resolution order. LinkTrails
        /// later rewrites their pointing targets in place.
        /// </summary>
        internal readonly List<SignpostPlan.Planned> All = new();
        /// <summary>
        /// Built from All at the end of LinkTrails, keyed by the zone of each post's final
        /// position.
        /// </summary>
        internal readonly Dictionary<Vector2s, List<SignpostPlan.Planned>> ByZone = new();
        /// <summary>
        /// Every work item's decision, keyed by identity, including pending and omitted ones that
        /// never reach All.
        /// </summary>
        internal readonly Dictionary<string, PlacementDecision> Decisions =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Positions already claimed during this build. Later probes must keep MinimumSignDistance
        /// from each one, so the order items are resolved in decides who wins a contested spot.
        /// </summary>
        internal readonly List<Vector3> Reserved = new();
        internal int Pending;
        internal int Omitted;
        internal int RetainedObstructed;
        internal int Relocated;
        internal ObstacleIndex Obstacles;
        internal IReadOnlyDictionary<Vector2s, ZDO> Controllers;
        /// <summary>
        /// Shared across builds, keyed by identity. It holds the exact inputs of the last search
        /// that ended Omitted, so an identical retry can return without probing.
        /// </summary>
        private static readonly Dictionary<string, Omission> Omissions =
            new(StringComparer.Ordinal);

        /// <summary>
        /// Per-point working state assembled by Gather. Standing means a physical board was
        /// matched, while HoldsSpot is also set when a stored Placed or RetainedObstructed decision
        /// still matches the point.
        /// </summary>
        private sealed class Work
        {
            internal SignpostPlan.Planned Point;
            internal string Identity;
            internal Vector3 Anchor;
            internal Vector3 Preferred;
            internal bool Found;
            internal bool Retired;
            internal bool HoldsSpot;
            internal bool Standing;
            internal string Fingerprint;
        }

        // Terrain geometry invalidates everything; the world state valid for the location
        // cache signature also makes skip evidence valid.
        private static (SignpostPlan Terrain, ObstacleIndex Index, int Removed,
            long Locations, string Geometry) _omissionScope;

        /// <summary>
        /// Runs the whole resolution for one pass and returns a new plan. The store receives every
        /// decision as a side effect, and the omission cache is reset first if its scope changed.
        /// </summary>
        internal static ResolvedSignpostPlan Build(
            SignpostPlan terrain,
            List<ZDO> boards,
            HashSet<Vector2s> generated,
            PlacementStore store,
            ObstacleIndex live,
            bool rebuildIndex)
        {
            var result = new ResolvedSignpostPlan();
            var relocation = new SignpostPlan.RelocationContext(terrain);
            result.Controllers = store.Controllers;
            result.Obstacles = ObstacleIndex.Refresh(
                live, rebuildIndex, ZoneSystem.instance, generated);
            // The removal count is read separately from the index itself, so removals on a reused
            // index still invalidate the omission cache.
            var scope = (terrain, result.Obstacles, result.Obstacles.Removed,
                LocationSignature(ZoneSystem.instance), GeometrySettings());
            if (!scope.Equals(_omissionScope))
            {
                Omissions.Clear();
                _omissionScope = scope;
            }
            var work = Gather(terrain, boards, store);
            // Standing, settled boards own their spots before retries see the first choice.
            work.Sort(Rank);
            Decide(result, relocation, work, generated, store);
            result.LinkTrails();
            return result;
        }

        /// <summary>
        /// Orders items that hold a spot before those that don't, then found before unfound, then
        /// by ordinal identity. Comparing b to a puts true first, and the identity tiebreak keeps
        /// the order deterministic.
        /// </summary>
        private static int Rank(Work a, Work b)
        {
            int held = b.HoldsSpot.CompareTo(a.HoldsSpot);
            if (held != 0) return held;
            int found = b.Found.CompareTo(a.Found);
            return found == 0
                ? StringComparer.Ordinal.Compare(a.Identity, b.Identity)
                : found;
        }

        /// <summary>
        /// Builds one Work per terrain point. Board data supplies the preferred origin, the
        /// clearance anchor and the seen/retired flags. A stored record overrides the anchor and
        /// can claim the spot, but only if its fingerprint, prefab and target still match.
        /// </summary>
        private static List<Work> Gather(SignpostPlan terrain, List<ZDO> boards,
            PlacementStore store)
        {
            var lookup = new Dictionary<string, ZDO>(StringComparer.Ordinal);
            var unidentified = new List<ZDO>();
            foreach (var zdo in boards)
            {
                // Boards without an identity are matched later by location, target and origin.
                // Among duplicate identities, the first board in the list wins.
                string value = zdo.GetString(SignpostBuilder.IdentityKey, "");
                if (value.Length == 0) unidentified.Add(zdo);
                else if (!lookup.ContainsKey(value)) lookup.Add(value, zdo);
            }
            var plan = new List<Work>();
            foreach (var point in terrain.All)
            {
                string id = SignpostPlan.Identity(point);
                var preferred = point.Position;
                var anchor = point.Position;
                var board = FindBoard(lookup, unidentified, point, id);
                bool standing = board != null;
                bool seen = board != null &&
                    board.GetBool(SignpostBuilder.SeenKey, false);
                bool retired = board != null &&
                    board.GetBool(SignpostBuilder.RetiredKey, false);
                if (board != null && board.GetVec3(SignpostBuilder.OriginKey, out var origin))
                    preferred = origin;
                if (board != null &&
                    board.GetVec3(SignpostBuilder.AnchorKey, out var clearanceAnchor))
                    anchor = clearanceAnchor;
                // The fingerprint uses the board's anchor (or the point position) before any
                // stored anchor replaces it below, so a stored record is compared against the
                // claim the board itself makes.
                string fingerprint = Fingerprint(point, anchor);
                // A target within 1 unit counts as unchanged, since the squared distance is below
                // 1.0.
                if (store.TryGet(id, out var record) &&
                    record.Fingerprint == fingerprint &&
                    record.LocationPrefab == point.LocationPrefab &&
                    SignpostPlan.DistanceSquared(record.Target, point.Target) < 1.0)
                {
                    anchor = record.Anchor;
                    if (record.Outcome == ResolvedOutcome.Placed ||
                        record.Outcome == ResolvedOutcome.RetainedObstructed)
                    {
                        standing = true;
                        preferred = record.Position;
                    }
                    // Flags only accumulate: a stored Found or Retired stays set even if the board
                    // reports false.
                    seen |= record.Found;
                    retired |= record.Retired;
                }
                plan.Add(new Work
                {
                    Point = point,
                    Identity = id,
                    Anchor = anchor,
                    Preferred = preferred,
                    Found = seen,
                    Retired = retired,
                    HoldsSpot = standing,
                    Standing = board != null,
                    Fingerprint = fingerprint,
                });
            }
            return plan;
        }

        /// <summary>
        /// Resolves the items in rank order, recording each decision and updating counters and
        /// reservations. A Placed outcome joins All only if the point can be relocated to the
        /// chosen position.
        /// </summary>
        private static void Decide(ResolvedSignpostPlan result,
            SignpostPlan.RelocationContext relocation, List<Work> work,
            HashSet<Vector2s> generated, PlacementStore store)
        {
            var reserved = result.Reserved;
            foreach (var item in work)
            {
                var decision = ResolveOne(relocation, item, result.Obstacles,
                    generated, store, reserved);
                result.Decisions[item.Identity] = decision;
                store.Put(decision);
                switch (decision.Outcome)
                {
                    case ResolvedOutcome.Placed:
                        var placed = item.Point;
                        if (relocation.TryRelocate(placed, decision.Position, out placed))
                        {
                            placed.OriginalPosition = item.Anchor;
                            // A post counts as relocated when it ends up at least 1 unit from its
                            // anchor, for example 0.8 units away is not counted, 1.2 is.
                            if (SignpostPlan.DistanceSquared(placed.Position, item.Anchor) >=
                                1.0)
                            {
                                result.Relocated++;
                            }
                            result.All.Add(placed);
                            reserved.Add(placed.Position);
                        }
                        break;
                    case ResolvedOutcome.Pending:
                        result.Pending++;
                        // A pending or retained post that physically stands still occupies its
                        // preferred spot, so later items must keep their spacing from it.
                        if (item.Standing) reserved.Add(item.Preferred);
                        break;
                    case ResolvedOutcome.Omitted:
                        result.Omitted++;
                        break;
                    case ResolvedOutcome.RetainedObstructed:
                        result.RetainedObstructed++;
                        if (item.Standing) reserved.Add(item.Preferred);
                        break;
                }
            }
        }

        /// <summary>
        /// Decides one item. It returns Pending if no controller covers the anchor, reuses a cached
        /// omission if its evidence is identical, and otherwise runs PlacementSearch. Each probe is
        /// filtered by radius, relocation, spacing, envelope and obstacles.
        /// </summary>
        private static PlacementDecision ResolveOne(
            SignpostPlan.RelocationContext relocation,
            Work item,
            ObstacleIndex obstacles,
            HashSet<Vector2s> generated,
            PlacementStore store,
            List<Vector3> reserved)
        {
            if (!store.HasController(item.Anchor))
                return Decision(item, item.Preferred, ResolvedOutcome.Pending);

            float radius = MerchantSignpostsPlugin.SearchRadius.Value;
            float spacing = Math.Max(MerchantSignpostsPlugin.MinimumSignDistance.Value, 0f);
            // Only reserved posts within radius plus spacing of the preferred spot can interfere
            // with any accepted probe. With radius 10 and spacing 2, posts up to 12 units away are
            // kept as evidence.
            var nearby = Nearby(reserved, item.Preferred, (double)radius + spacing);
            var context = new Omission
            {
                Fingerprint = item.Fingerprint,
                Preferred = item.Preferred,
                Nearby = nearby,
                Found = item.Found,
                Retired = item.Retired,
            };
            // If the fingerprint, preferred spot, nearby reservations and flags all match the last
            // omitted search, the search would repeat with the same inputs, so it is skipped.
            if (Omissions.TryGetValue(item.Identity, out var evidence) &&
                evidence.Fingerprint == context.Fingerprint &&
                evidence.Preferred.Equals(context.Preferred) &&
                evidence.Nearby.SequenceEqual(context.Nearby) &&
                evidence.Found == context.Found &&
                evidence.Retired == context.Retired)
            {
                return Decision(item, item.Preferred,
                    item.Found || item.Retired
                        ? ResolvedOutcome.RetainedObstructed
                        : ResolvedOutcome.Omitted);
            }

            var accepted = item.Preferred;
            var selected = PlacementSearch.Select(item.Preferred, radius, probe =>
            {
                // The radius is measured from the anchor, not from the preferred spot. With radius
                // 10, a probe 11 units from the anchor is rejected even if it lies close to a
                // preferred origin that has drifted.
                if (SignpostPlan.DistanceSquared(probe, item.Anchor) > (double)radius * radius)
                    return PlacementSearch.Probe.Rejected;
                if (!relocation.TryRelocate(item.Point, probe,
                        out var moved))
                {
                    return PlacementSearch.Probe.Rejected;
                }
                if (spacing > 0f)
                {
                    foreach (var other in reserved)
                    {
                        if (SignpostPlan.DistanceSquared(other, moved.Position) <
                            (double)spacing * spacing)
                            return PlacementSearch.Probe.Rejected;
                    }
                }
                // An envelope that cannot be built, or an obstacle test that cannot answer, yields
                // Unknown rather than Obstructed.
                if (!SignpostBuilder.TryEnvelope(moved.Position, moved.Position.y,
                        moved.LocationPrefab, out var body))
                {
                    return PlacementSearch.Probe.Unknown;
                }
                // The flag is false only when probing the preferred spot itself for a board that
                // was found or retired. Every other probe passes true.
                if (obstacles.TryClear(body, generated,
                        !item.Found && !item.Retired || probe != item.Preferred,
                        out bool clear))
                {
                    // accepted is overwritten on each clear probe, so it holds the relocated
                    // position of the last probe that tested clear.
                    if (clear) accepted = moved.Position;
                    return clear ? PlacementSearch.Probe.Clear : PlacementSearch.Probe.Obstructed;
                }
                return PlacementSearch.Probe.Unknown;
            });
            // Only a search ending Omitted is cached. Any other result drops stale evidence for
            // this identity.
            if (selected.Outcome == PlacementSearch.Outcome.Omitted)
                Omissions[item.Identity] = context;
            else
                Omissions.Remove(item.Identity);
            // A found or retired board that the search could not place is reported as
            // RetainedObstructed instead of Omitted.
            var outcome = selected.Outcome == PlacementSearch.Outcome.Placed
                ? ResolvedOutcome.Placed
                : selected.Outcome == PlacementSearch.Outcome.Pending
                    ? ResolvedOutcome.Pending
                    : item.Found || item.Retired
                        ? ResolvedOutcome.RetainedObstructed
                        : ResolvedOutcome.Omitted;
            return Decision(item, outcome == ResolvedOutcome.Placed ? accepted : item.Preferred,
                outcome);
        }

        /// <summary>
        /// Copies the item's identity, target, anchor, fingerprint and flags into a decision, with
        /// the given position and outcome.
        /// </summary>
        private static PlacementDecision Decision(Work item, Vector3 position,
            ResolvedOutcome outcome) => new()
        {
            Identity = item.Identity,
            LocationPrefab = item.Point.LocationPrefab,
            Fingerprint = item.Fingerprint,
            Target = item.Point.Target,
            Anchor = item.Anchor,
            Position = position,
            Outcome = outcome,
            Found = item.Found,
            Retired = item.Retired,
        };

        /// <summary>
        /// Prefers an exact identity match. Otherwise it takes the first unidentified board with
        /// the same location prefab, and both its target and origin within 1 unit of the point. A
        /// board without an origin never matches this way.
        /// </summary>
        private static ZDO FindBoard(Dictionary<string, ZDO> byIdentity,
            List<ZDO> unidentified, SignpostPlan.Planned point, string identity)
        {
            if (byIdentity.TryGetValue(identity, out var board)) return board;
            return unidentified.Find(zdo =>
                zdo.GetString(SignpostBuilder.LocationKey, "") == point.LocationPrefab &&
                SignpostPlan.DistanceSquared(
                    zdo.GetVec3(SignpostBuilder.TargetKey, Vector3.zero),
                    point.Target) < 1.0 &&
                zdo.GetVec3(SignpostBuilder.OriginKey, out var origin) &&
                SignpostPlan.DistanceSquared(origin, point.Position) < 1.0);
        }

        // Bounds the “identical evidence” fingerprint at dense country-wide point sets: only
        // reserved spokes near the claimed sign can be one of its obstructions.
        private static Vector3[] Nearby(List<Vector3> reserved, Vector3 center, double reach)
        {
            // The reach test is inclusive: a point exactly at the reach distance is kept.
            var nearby = reserved.Where(p =>
                SignpostPlan.DistanceSquared(p, center) <= reach * reach).ToArray();
            // Sorting by x, then z, then y makes the array independent of reservation order, so
            // SequenceEqual compares the same set of positions.
            Array.Sort(nearby, (a, b) =>
            {
                int x = a.x.CompareTo(b.x);
                if (x != 0) return x;
                int z = a.z.CompareTo(b.z);
                return z == 0 ? a.y.CompareTo(b.y) : z;
            });
            return nearby;
        }

        // Deterministic run-local world evidence. It guards suppressed omissions, including
        // a moved engine anchor.
        private static long LocationSignature(ZoneSystem zones)
        {
            // With no zone system the signature is 0. Otherwise it starts from the instance count
            // and folds in each key, prefab name hash and position with a factor of 31. unchecked
            // lets overflow wrap instead of throwing.
            if (zones == null) return 0;
            long result = zones.m_locationInstances.Count;
            foreach (var entry in zones.m_locationInstances)
            {
                var instance = entry.Value;
                result = unchecked(result * 31 + entry.Key.GetHashCode());
                result = unchecked(result * 31 + (instance.m_location != null
                    ? instance.m_location.m_prefabName.GetStableHashCode()
                    : 0));
                result = unchecked(result * 31 + instance.m_position.GetHashCode());
            }
            return result;
        }

        /// <summary>
        /// Formatting with "R" and the invariant culture gives a round-trippable,
        /// locale-independent text, so any change to a geometry setting changes the scope.
        /// </summary>
        private static string GeometrySettings() => string.Join("|",
            MerchantSignpostsPlugin.SignPrefab.Value,
            MerchantSignpostsPlugin.PoleEmbedDepth.Value.ToString("R", CultureInfo.InvariantCulture),
            MerchantSignpostsPlugin.SignDropBelowPoleTop.Value.ToString("R", CultureInfo.InvariantCulture),
            MerchantSignpostsPlugin.SignInnerEndOffset.Value.ToString("R", CultureInfo.InvariantCulture),
            MerchantSignpostsPlugin.FlipFace.Value,
            MerchantSignpostsPlugin.LocationMargin.Value.ToString("R", CultureInfo.InvariantCulture),
            MerchantSignpostsPlugin.SidewaysJitter.Value.ToString("R", CultureInfo.InvariantCulture));

        // Everything a selection reads — including which legacy claim it inherits — changes it.
        private static string Fingerprint(SignpostPlan.Planned point, Vector3 anchor) => string.Join("|",
            SignpostBuilder.CurrentStamp(point.LocationPrefab, point.Label),
            point.InstanceId,
            point.Spoke.ToString(CultureInfo.InvariantCulture),
            point.Index.ToString(CultureInfo.InvariantCulture),
            anchor.x.ToString("R", CultureInfo.InvariantCulture),
            anchor.z.ToString("R", CultureInfo.InvariantCulture),
            MerchantSignpostsPlugin.SearchRadius.Value.ToString("R", CultureInfo.InvariantCulture),
            MerchantSignpostsPlugin.MinimumSignDistance.Value.ToString("R", CultureInfo.InvariantCulture));

        // Trails follow the final chosen posts.
        private void LinkTrails()
        {
            // Posts are grouped by instance and spoke. Within each group they are ordered from
            // closest to farthest from their target, with Index breaking ties. The closest post
            // points at the target and each later one points at the previous post's position. For
            // posts 5, 20 and 40 units out, the 5 points at the target, the 20 at the 5, and the
            // 40 at the 20.
            var routes = new Dictionary<(string, int), List<int>>();
            for (int i = 0; i < All.Count; i++)
            {
                var key = (All[i].InstanceId, All[i].Spoke);
                if (!routes.TryGetValue(key, out var indices)) routes[key] = indices = new();
                indices.Add(i);
            }
            foreach (var indices in routes.Values)
            {
                indices.Sort((left, right) =>
                {
                    int distance = SignpostPlan.DistanceSquared(All[left].Position, All[left].Target)
                        .CompareTo(SignpostPlan.DistanceSquared(All[right].Position, All[right].Target));
                    return distance == 0 ? All[left].Index.CompareTo(All[right].Index) : distance;
                });
                var target = All[indices[0]].Target;
                foreach (int index in indices)
                {
                    var point = All[index];
                    point.PointingTarget = target;
                    // The modified copy is written back so the new pointing target is what the
                    // list holds.
                    All[index] = point;
                    target = point.Position;
                }
            }
            foreach (var point in All)
            {
                // Zones are computed from final positions, so a post relocated across a zone
                // boundary lands in its new zone.
                var zone = ZoneSystem.GetZone(point.Position);
                if (!ByZone.TryGetValue(zone, out var list)) ByZone[zone] = list = new();
                list.Add(point);   // All order preserved within each zone
            }
        }

        /// <summary>
        /// The evidence saved for an omitted search. ResolveOne compares every field before reusing
        /// the outcome.
        /// </summary>
        private sealed class Omission
        {
            internal string Fingerprint;
            internal Vector3 Preferred;
            internal Vector3[] Nearby;
            internal bool Found;
            internal bool Retired;
        }
    }
}
