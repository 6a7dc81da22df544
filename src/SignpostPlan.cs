/*
 * Plans where merchant signposts go around each merchant location instance on the server, and
 * derives every layout from the world seed so a rebuild gives the same result. Get caches one plan
 * per location-instance collection and count, and Build turns the configuration tables into a
 * trail for each instance: spokes of candidate points from the outer radius inward. Check tests
 * each candidate for reach, biome, water and clearance from other locations, and a failed
 * candidate is retried at nearby search offsets. ApplySpacing then drops signs that crowd each
 * other, and LinkTrails chains each spoke so each sign points to the next one closer to the
 * merchant. TryRelocate and TryRelocateLegacy later revalidate moved signs against the same rules,
 * using the per-instance settings stored here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace MerchantSignposts
{
    internal sealed class SignpostPlan
    {
        /// <summary>
        /// Upper bound on spokes per trail, used by Trail.Valid and quoted in both configuration
        /// warnings.
        /// </summary>
        internal const int MaxSpokes = 64;

        /// <summary>
        /// False when the global placement settings failed validation. Build still records targets,
        /// instances and tallies in that case but plans no points.
        /// </summary>
        internal bool Valid;

        /// <summary>
        /// Cache for Get. The plan is reused only while the zone system exposes the same
        /// location-instance collection object (reference comparison) with the same entry count.
        /// Any other change forces a rebuild.
        /// </summary>
        private static SignpostPlan _cached;
        private static object _instances;
        private static int _instanceCount;

        /// <summary>
        /// Drops the cached plan so the next Get rebuilds it. Get calls this when no network
        /// instance exists.
        /// </summary>
        internal static void Reset()
        {
            _cached = null;
            _instances = null;
            _instanceCount = 0;
        }

        /// <summary>
        /// Returns null on clients and before locations are generated; only the server plans. On a
        /// rebuild it notifies Reconciler after caching the new plan, so the cache already holds
        /// that plan if Reconciler reads it back through Get.
        /// </summary>
        internal static SignpostPlan Get()
        {
            if (ZNet.instance == null) { Reset(); return null; }
            var zones = ZoneSystem.instance;
            if (!ZNet.instance.IsServer() || zones == null || !zones.LocationsGenerated || WorldGenerator.instance == null) { return null; }
            var instances = zones.m_locationInstances;
            if (_cached != null && _instances == instances && _instanceCount == instances.Count) { return _cached; }
            var planned = Build(zones, WorldGenerator.instance);
            _cached = planned;
            _instances = instances;
            _instanceCount = instances.Count;
            Reconciler.RequestExtendingSweep();
            return planned;
        }

        /// <summary>
        /// Accepted points bucketed by the zone that contains their final grounded position.
        /// ApplySpacing and LinkTrails rebuild this map, so it always mirrors All.
        /// </summary>
        internal readonly Dictionary<Vector2s, List<Planned>> ByZone = new Dictionary<Vector2s, List<Planned>>();
        internal readonly List<Planned> All = new List<Planned>();
        internal readonly List<Rejected> Rejections = new List<Rejected>();
        /// <summary>
        /// One entry per merchant location instance. Build adds it before the validity check, so
        /// relocation can still find an instance when no points were planned.
        /// </summary>
        internal readonly List<Instance> Instances = new List<Instance>();
        /// <summary>
        /// Positions of merchant instances only, keyed by location prefab. LiveTargets below
        /// records every location instance of every prefab.
        /// </summary>
        internal readonly Dictionary<string, List<Vector3>> Targets = new Dictionary<string, List<Vector3>>(StringComparer.Ordinal);
        internal readonly Dictionary<string, List<Vector3>> LiveTargets = new Dictionary<string, List<Vector3>>(StringComparer.Ordinal);
        internal readonly Dictionary<string, Tally> Tallies = new Dictionary<string, Tally>(StringComparer.Ordinal);

        /// <summary>
        /// Holds the settings resolved for one instance at build time (trail, water margin,
        /// keep-out, allowed biomes), so relocation can rerun Check without reparsing the tables.
        /// </summary>
        internal sealed class Instance
        {
            internal string Id;
            internal string Prefab;
            internal string Label;
            internal Vector3 Position;
            internal Trail Trail;
            internal float WaterMargin;
            internal float SameMerchantKeepOut;
            internal float ExteriorRadius;
            internal float InteriorRadius;
            /// <summary>
            /// Either the configured biome mask for this prefab or, without one, the biome the
            /// location itself declares.
            /// </summary>
            internal Heightmap.Biome Biomes;
        }

        /// <summary>
        /// Per-prefab counters. Candidates counts every generated point. The rejection counters
        /// count only points that no search offset could rescue. Obstructed covers both
        /// "near-location" and "ring". Accepted is lowered again when ApplySpacing removes a point.
        /// </summary>
        internal sealed class Tally
        {
            internal int Candidates;
            internal int Biome;
            internal int Water;
            internal int Submerged;
            internal int Obstructed;
            internal int SameMerchant;
            internal int Spacing;
            internal int Accepted;
            /// <summary>
            /// Counts biome rejections by the name of the biome actually sampled at the candidate.
            /// </summary>
            internal readonly Dictionary<string, int> BiomeNames = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Spokes are straight rays from the merchant. Points sit on each spoke from Outer down to
        /// Inner in steps of Step.
        /// </summary>
        internal struct Trail
        {
            internal int Spokes;
            internal float Outer;
            internal float Inner;
            internal float Step;

            internal bool Valid
            {
                // Radii and step must be finite and greater than zero, and the spoke count must
                // lie in 1..MaxSpokes.
                get { return Spokes > 0 && Spokes <= MaxSpokes && Positive(Outer) && Positive(Inner) && Positive(Step) && Inner <= Outer; }
            }

            /// <summary>
            /// Example: Outer 100, Inner 20, Step 10 gives floor(80 / 10) + 1 = 9 points, at 100,
            /// 90, and so on down to 20. Returns 0 for an invalid trail, so an invalid trail
            /// generates no candidates.
            /// </summary>
            internal double PointsPerSpoke { get { return Valid ? Math.Floor(((double)Outer - Inner) / Step) + 1d : 0d; } }
            /// <summary>
            /// Caps the total candidates per instance, which is points per spoke times spokes.
            /// </summary>
            internal bool WithinLimit { get { return PointsPerSpoke * Spokes <= 100000d; } }

            /// <summary>
            /// Accepts a point whose squared horizontal distance from the merchant lies within the
            /// ring widened by the largest random offsets Build applies: a quarter step radially
            /// plus the sideways jitter. Example: Inner 20, Outer 100, Step 10, jitter 3 gives a
            /// margin of 5.5, so 14.5 m to 105.5 m passes.
            /// </summary>
            internal bool WithinReach(double radialSquared, float jitter)
            {
                var margin = Step * 0.25 + jitter;
                var low = Math.Max(0d, Inner - margin);
                var high = Outer + margin;
                return low * low <= radialSquared && radialSquared <= high * high;
            }
        }

        /// <summary>
        /// Shares a clearance cache across many TryRelocate calls. Each instance's list of nearby
        /// locations is built on the first request and then reused for the rest of this context's
        /// lifetime.
        /// </summary>
        internal sealed class RelocationContext
        {
            private readonly SignpostPlan _plan;
            private readonly Dictionary<string, List<Clearance>> _clearances = new Dictionary<string, List<Clearance>>(StringComparer.Ordinal);

            internal RelocationContext(SignpostPlan plan) { _plan = plan; }

            internal bool TryRelocate(Planned source, Vector3 position, out Planned moved)
            {
                return _plan.TryRelocate(source, position, _clearances, out moved);
            }
        }

        /// <summary>
        /// A circle around another location that a sign must stay outside. SameMerchant marks
        /// another instance of the same prefab, whose circle uses the keep-out distance instead of
        /// the location's radius.
        /// </summary>
        private struct Clearance
        {
            internal Vector3 Position;
            internal double RadiusSquared;
            internal bool SameMerchant;
        }

        /// <summary>
        /// Index 1 is the outermost point of a spoke, and both Spoke and Index count from 1.
        /// PointingTarget is filled only by LinkTrails. OriginalPosition and OriginalRejection are
        /// set only when a search offset rescued the point.
        /// </summary>
        internal struct Planned
        {
            internal string InstanceId;
            internal int Spoke;
            internal int Index;
            internal string LocationPrefab;
            internal string Label;
            internal Vector3 Position;
            internal Vector3 Target;
            internal Vector3 PointingTarget;
            internal string Biome;
            internal float Height;
            internal Vector3 OriginalPosition;
            internal string OriginalRejection;
        }

        internal struct Rejected
        {
            internal Planned Candidate;
            internal string Reason;
            /// <summary>
            /// True only for water rejections where the ground is at or below sea level itself, not
            /// merely inside the water margin.
            /// </summary>
            internal bool Submerged;
        }

        /// <summary>
        /// Each instance gets its own Random seeded from the world seed and the instance position.
        /// The order of draws therefore defines the layout: Bearings takes all its draws first,
        /// then each candidate takes a radial draw and then a sideways draw. Reordering any draw
        /// changes every sign's position.
        /// </summary>
        private static SignpostPlan Build(ZoneSystem zones, WorldGenerator world)
        {
            var plan = new SignpostPlan();
            // Keys are compared case-insensitively, and a later row for the same prefab replaces
            // an earlier one.
            var merchants = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var merchant in Merchants.Parse(MerchantSignpostsPlugin.MerchantTable.Value)) { merchants[merchant.LocationPrefab] = merchant.Label; }
            var globalTrail = new Trail
            {
                Spokes = MerchantSignpostsPlugin.Spokes.Value,
                Outer = MerchantSignpostsPlugin.OuterRadius.Value,
                Inner = MerchantSignpostsPlugin.InnerRadius.Value,
                Step = MerchantSignpostsPlugin.Step.Value
            };
            var jitter = MerchantSignpostsPlugin.SidewaysJitter.Value;
            var searchRadius = MerchantSignpostsPlugin.SearchRadius.Value;
            var minimumSignDistance = MerchantSignpostsPlugin.MinimumSignDistance.Value;
            var deltas = PlacementSearch.Offsets(searchRadius, false);
            var locationMargin = MerchantSignpostsPlugin.LocationMargin.Value;
            var sameKeepOut = MerchantSignpostsPlugin.SameMerchantKeepOut.Value;
            var sameKeepOuts = ParseMargins(MerchantSignpostsPlugin.SameMerchantKeepOuts.Value, "same-merchant keep-out");
            var globalMargin = MerchantSignpostsPlugin.WaterMargin.Value;
            var margins = ParseWaterMargins(MerchantSignpostsPlugin.WaterMargins.Value);
            var biomes = ParseBiomes(MerchantSignpostsPlugin.Biomes.Value);
            var trails = ParseTrails(MerchantSignpostsPlugin.Trails.Value, globalTrail);
            // Only the global settings are checked here. Per-prefab overrides were already
            // filtered by their parsers, which fall back to the global values.
            var valid = globalTrail.Valid
                && globalTrail.WithinLimit
                && NonNegative(jitter)
                && NonNegative(locationMargin)
                && NonNegative(globalMargin)
                && NonNegative(sameKeepOut)
                && NonNegative(searchRadius)
                && searchRadius <= 50f
                && NonNegative(minimumSignDistance);
            plan.Valid = valid;
            if (!valid)
            {
                MerchantSignpostsPlugin.Log.LogWarning(string.Format(CultureInfo.InvariantCulture,
                    "[MerchantSignposts] invalid Placement configuration: spokes must be 1 to {0}, radii and step must be positive, inner radius must not exceed outer radius, and jitter/margins/minimum sign distance must be nonnegative; search radius must be between 0 and 50 m; all distances must be finite and candidates per instance must not exceed 100000. No signposts planned.",
                    MaxSpokes));
            }

            foreach (var pair in zones.m_locationInstances)
            {
                var location = pair.Value;
                if (location.m_location == null) { continue; }
                var prefab = location.m_location.m_prefabName;
                // Every location with a definition is recorded here before the merchant filter.
                if (!plan.LiveTargets.TryGetValue(prefab, out List<Vector3> live)) { plan.LiveTargets[prefab] = live = new List<Vector3>(); }
                live.Add(location.m_position);
                if (!merchants.TryGetValue(prefab, out string label)) { continue; }
                if (!plan.Targets.TryGetValue(prefab, out List<Vector3> targets)) { plan.Targets[prefab] = targets = new List<Vector3>(); }
                targets.Add(location.m_position);
                if (!plan.Tallies.TryGetValue(prefab, out Tally tally)) { plan.Tallies[prefab] = tally = new Tally(); }
                var instanceMargin = margins.TryGetValue(prefab, out float margin) ? margin : globalMargin;
                var instanceKeepOut = sameKeepOuts.TryGetValue(prefab, out float keepOut) ? keepOut : sameKeepOut;
                var biome = biomes.TryGetValue(prefab, out Heightmap.Biome configuredBiome) ? configuredBiome : location.m_location.m_biome;
                var instanceTrail = trails.TryGetValue(prefab, out Trail trail) ? trail : globalTrail;
                var instanceId = InvariantNumbers.InstanceIdentity(prefab, pair.Key.x, pair.Key.y);
                plan.Instances.Add(new Instance
                {
                    Id = instanceId,
                    Prefab = prefab,
                    Label = label,
                    Position = location.m_position,
                    Trail = instanceTrail,
                    WaterMargin = instanceMargin,
                    SameMerchantKeepOut = instanceKeepOut,
                    Biomes = biome,
                    ExteriorRadius = location.m_location.m_exteriorRadius,
                    InteriorRadius = location.m_location.m_interiorRadius
                });
                // Computed before the validity check; an invalid trail yields 0 here.
                var pointsPerSpoke = (int)instanceTrail.PointsPerSpoke;
                if (!valid) { continue; }
                // Prefilter for other locations. No candidate can pass Check's reach test beyond
                // radialQuery from the merchant, so a location matters only if its centre lies
                // within radialQuery plus its own radius. Example: Outer 100, Step 10, jitter 3
                // gives 105.5, so a location with a 30 m clearance counts if it is within 135.5 m.
                var clearances = new List<Clearance>();
                var radialQuery = instanceTrail.Outer + instanceTrail.Step * 0.25 + jitter;
                foreach (var other in zones.m_locationInstances)
                {
                    var otherLocation = other.Value;
                    // Skips only this instance itself, by key. Other instances of the same prefab
                    // become same-merchant clearances.
                    if (other.Key.Equals(pair.Key) || otherLocation.m_location == null) { continue; }
                    var sameMerchant = otherLocation.m_location.m_prefabName == prefab;
                    // Other merchants of this prefab use the keep-out distance. Every other
                    // location uses the larger of its exterior and interior radius plus the shared
                    // margin.
                    var radius = sameMerchant ? instanceKeepOut : Math.Max(otherLocation.m_location.m_exteriorRadius, otherLocation.m_location.m_interiorRadius) + locationMargin;
                    if (DistanceSquared(location.m_position, otherLocation.m_position) <= (radialQuery + radius) * (radialQuery + radius))
                    {
                        clearances.Add(new Clearance { Position = otherLocation.m_position, RadiusSquared = radius * (double)radius, SameMerchant = sameMerchant });
                    }
                }
                var random = new System.Random(Seed(world.GetSeed(), pair.Value.m_position));
                var accepted = new List<Planned>();
                var missed = new List<Rejected>();
                var locationIndex = 0;
                // Spokes are numbered from 1 in bearing order. Along each spoke, offset 0 is the
                // outer radius and each later offset moves one Step inward.
                foreach (var bearing in Bearings(random, instanceTrail.Spokes))
                {
                    ++locationIndex;
                    var direction = new Vector3((float)Math.Cos(bearing), 0f, (float)Math.Sin(bearing));
                    var side = new Vector3(-direction.z, 0f, direction.x);
                    for (var offset = 0; offset < pointsPerSpoke; ++offset)
                    {
                        var distance = (float)(instanceTrail.Outer - offset * (double)instanceTrail.Step);
                        var radialOffset = Offset(random, instanceTrail.Step * 0.25f);
                        // The radial jitter of up to a quarter step and the sideways jitter are
                        // exactly the margins WithinReach allows.
                        var planned = pair.Value.m_position + direction * (distance + radialOffset) + side * Offset(random, jitter);
                        tally.Candidates++;
                        var point = new Planned
                        {
                            InstanceId = instanceId,
                            Spoke = locationIndex,
                            Index = offset + 1,
                            LocationPrefab = prefab,
                            Label = label,
                            Position = planned,
                            Target = pair.Value.m_position
                        };
                        // Check grounds the point in place through the ref, so both accepted and
                        // rejected entries carry terrain height, biome name and the grounded
                        // position.
                        var reason = Check(ref point, world, zones, clearances, biome, instanceMargin, instanceTrail, jitter);
                        if (reason == null) { accepted.Add(point); }
                        else
                        {
                            missed.Add(new Rejected { Candidate = point, Reason = reason, Submerged = reason == "water" && point.Height <= zones.m_waterLevel });
                        }
                    }
                }

                // Rescue pass, run after every spoke has been generated. Candidates are tried in
                // rejection order, and accepted grows as they succeed, so a later candidate must
                // also keep clear of points rescued before it.
                foreach (var initial in missed)
                {
                    var rejected = initial;
                    var resolved = false;
                    // A candidate keeps its label/target and adopts the grounded point of the
                    // first valid search offset that is not too close to an accepted sign.
                    foreach (var delta in deltas)
                    {
                        var candidate = rejected.Candidate;
                        candidate.Position += delta;
                        // 625 is 25 squared: a rescued point must stay at least 25 m, measured
                        // horizontally, from every sign already accepted for this instance.
                        if (accepted.Exists(item => DistanceSquared(item.Position, candidate.Position) < 625d)) { continue; }
                        if (Check(ref candidate, world, zones, clearances, biome, instanceMargin, instanceTrail, jitter) != null) { continue; }
                        candidate.OriginalPosition = rejected.Candidate.Position;
                        candidate.OriginalRejection = rejected.Reason;
                        accepted.Add(candidate);
                        resolved = true;
                        break;
                    }
                    if (resolved) { continue; }
                    // Only candidates that no offset rescued are recorded and tallied. The tally
                    // uses the reason from the original position, not from any offset tried.
                    plan.Rejections.Add(rejected);
                    switch (rejected.Reason)
                    {
                        case "biome": tally.Biome++; int biomeCount; tally.BiomeNames.TryGetValue(rejected.Candidate.Biome, out biomeCount); tally.BiomeNames[rejected.Candidate.Biome] = biomeCount + 1; break;
                        case "water": tally.Water++; if (rejected.Submerged) { tally.Submerged++; } break;
                        case "same-merchant": tally.SameMerchant++; break;
                        // Both "near-location" and "ring" land here.
                        default: tally.Obstructed++; break;
                    }
                }
                foreach (var accept in accepted)
                {
                    tally.Accepted++;
                    plan.All.Add(accept);
                    var key = ZoneSystem.GetZone(accept.Position);
                    if (!plan.ByZone.TryGetValue(key, out List<Planned> bucket)) { plan.ByZone[key] = bucket = new List<Planned>(); }
                    bucket.Add(accept);
                }
            }
            // Spacing runs across all instances together, so signs of different merchants can
            // crowd each other out. Linking must come afterwards so that chains skip the removed
            // points.
            plan.ApplySpacing(minimumSignDistance);
            plan.LinkTrails();
            return plan;
        }

        /// <summary>
        /// Chains the points of each spoke from the merchant outward. The point nearest the
        /// merchant points at the merchant, and each farther point points at the previous one.
        /// Example: remaining points at 20, 40 and 60 m point at the merchant, at the 20 m sign and
        /// at the 40 m sign. Gaps left by spacing or rejection are simply skipped.
        /// </summary>
        internal void LinkTrails()
        {
            // Linking is a pure projection of identity and planned geometry. It never
            // consults loaded objects.
            var spokes = new Dictionary<(string, int), List<int>>();
            for (var i = 0; i < All.Count; ++i)
            {
                var point = All[i];
                var key = (point.InstanceId, point.Spoke);
                if (!spokes.TryGetValue(key, out List<int> spoke)) { spokes[key] = spoke = new List<int>(); }
                spoke.Add(i);
            }
            foreach (var spoke in spokes.Values)
            {
                spoke.Sort((left, right) =>
                {
                    var ring = DistanceSquared(All[left].Position, All[left].Target).CompareTo(DistanceSquared(All[right].Position, All[right].Target));
                    // Ties in distance fall back to Index, which keeps the order deterministic.
                    return ring == 0 ? All[left].Index.CompareTo(All[right].Index) : ring;
                });
                var towardMerchant = All[spoke[0]].Target;
                foreach (var index in spoke)
                {
                    var planned = All[index];
                    planned.PointingTarget = towardMerchant;
                    // Planned is a struct, so the modified copy must be written back into All.
                    All[index] = planned;
                    towardMerchant = planned.Position;
                }
            }

            // The buckets held copies made before PointingTarget was set, so they are rebuilt from
            // All.
            ByZone.Clear();
            foreach (var point in All)
            {
                var key = ZoneSystem.GetZone(point.Position);
                if (!ByZone.TryGetValue(key, out List<Planned> bucket)) { ByZone[key] = bucket = new List<Planned>(); }
                bucket.Add(point);
            }
        }

        /// <summary>
        /// Greedy thinning. Points are ordered outermost ring first, then by spoke number, then by
        /// instance id, which makes the result independent of instance enumeration order. Each
        /// point is kept only if no kept point lies closer than the minimum distance. Zero disables
        /// spacing.
        /// </summary>
        private void ApplySpacing(float minimumDistance)
        {
            if (!Positive(minimumDistance)) { return; }
            var candidates = new List<Planned>(All);
            candidates.Sort((left, right) =>
            {
                var ring = left.Index.CompareTo(right.Index);
                if (ring != 0) { return ring; }
                var spoke = left.Spoke.CompareTo(right.Spoke);
                return spoke == 0 ? StringComparer.Ordinal.Compare(left.InstanceId, right.InstanceId) : spoke;
            });
            All.Clear();
            ByZone.Clear();
            var squared = minimumDistance * (double)minimumDistance;
            foreach (var point in candidates)
            {
                if (All.Exists(other => DistanceSquared(point.Position, other.Position) < squared))
                {
                    Rejections.Add(new Rejected { Candidate = point, Reason = "near-sign" });
                    // The Accepted counter was raised in Build, so it is lowered here to match.
                    Tallies[point.LocationPrefab].Spacing++;
                    Tallies[point.LocationPrefab].Accepted--;
                    continue;
                }
                All.Add(point);
                var key = ZoneSystem.GetZone(point.Position);
                if (!ByZone.TryGetValue(key, out List<Planned> bucket)) { ByZone[key] = bucket = new List<Planned>(); }
                bucket.Add(point);
            }
        }

        /// <summary>
        /// Horizontal distance only, ignoring height. The arithmetic is in double to keep precision
        /// at large world coordinates.
        /// </summary>
        internal static double DistanceSquared(Vector3 a, Vector3 b)
        {
            return (a.x - (double)b.x) * (a.x - (double)b.x) + (a.z - (double)b.z) * (a.z - (double)b.z);
        }

        /// <summary>
        /// Stable key of the form instance/spoke/index, independent of the sign's current position.
        /// </summary>
        internal static string Identity(Planned point)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}/{1}/{2}", point.InstanceId, point.Spoke, point.Index);
        }

        // Relocation is a stateless function of the candidate, its generated instance, and world/zone data.
        internal bool TryRelocate(Planned source, Vector3 position, out Planned moved)
        {
            // Without a cache, the clearance list is rebuilt by scanning every location instance
            // on each call.
            return TryRelocate(source, position, null, out moved);
        }

        /// <summary>
        /// Builds the candidate as source moved to the requested position and reruns Check using
        /// the stored instance settings. The shared location margin and sideways jitter are read
        /// from the current configuration. Returns false if the instance or world systems are gone.
        /// On success, moved carries the grounded position; on a failed Check it may still hold
        /// partly grounded data.
        /// </summary>
        private bool TryRelocate(Planned source, Vector3 position, Dictionary<string, List<Clearance>> cache, out Planned moved)
        {
            moved = source;
            moved.Position = position;
            var instance = Instances.Find(item => item.Id == source.InstanceId);
            var zones = ZoneSystem.instance;
            var world = WorldGenerator.instance;
            if (instance == null || zones == null || world == null) { return false; }
            List<Clearance> clearances;
            if (cache == null || !cache.TryGetValue(instance.Id, out clearances))
            {
                clearances = new List<Clearance>();
                // Unlike Build, this scan applies no distance prefilter; every location instance
                // becomes a clearance.
                foreach (var pair in zones.m_locationInstances)
                {
                    var location = pair.Value;
                    if (location.m_location == null) { continue; }
                    // The instance's own location is recognised as the same prefab within 1 m of
                    // the recorded instance position.
                    if (location.m_location.m_prefabName == instance.Prefab && Near(location.m_position, instance.Position)) { continue; }
                    var sameMerchant = location.m_location.m_prefabName == instance.Prefab;
                    var radius = sameMerchant
                        ? instance.SameMerchantKeepOut
                        : Math.Max(location.m_location.m_exteriorRadius, location.m_location.m_interiorRadius) + MerchantSignpostsPlugin.LocationMargin.Value;
                    clearances.Add(new Clearance { Position = location.m_position, RadiusSquared = radius * (double)radius, SameMerchant = sameMerchant });
                }
                if (cache != null) { cache.Add(instance.Id, clearances); }
            }
            return Check(ref moved, world, zones, clearances, instance.Biomes, instance.WaterMargin, instance.Trail, MerchantSignpostsPlugin.SidewaysJitter.Value) == null;
        }

        // Compatibility for signs anchored to a prefab position. The main plan uses
        // the instance identity; this revalidates the requested position.
        internal bool TryRelocateLegacy(string locationPrefab, Vector3 target, Vector3 anchor, Vector3 position, out Vector3 grounded)
        {
            // Matches an instance by prefab and a target within 1 m. If found, the normal
            // identity-based path decides, and grounded is zeroed when it fails.
            var instance = Instances.Find(item => item.Prefab == locationPrefab && Near(item.Position, target));
            if (instance != null)
            {
                Planned source = new Planned { InstanceId = instance.Id, LocationPrefab = locationPrefab, Target = target, Position = anchor };
                if (TryRelocate(source, position, out Planned moved)) { grounded = moved.Position; return true; }
                grounded = default(Vector3);
                return false;
            }
            // Fallback when no instance matches. It applies no ring test and requires the sampled
            // biome to equal the anchor's biome rather than a configured mask. The tables are
            // reparsed on every call.
            var zones = ZoneSystem.instance;
            var world = WorldGenerator.instance;
            grounded = position;
            if (zones == null || world == null) { return false; }
            grounded.y = TerrainHeight(world, zones, grounded);
            var margin = ParseWaterMargins(MerchantSignpostsPlugin.WaterMargins.Value).TryGetValue(locationPrefab, out float marginValue) ? marginValue : MerchantSignpostsPlugin.WaterMargin.Value;
            if (grounded.y <= zones.m_waterLevel + margin || world.GetBiome(grounded.x, grounded.z, 0.02f, false) != world.GetBiome(anchor.x, anchor.z, 0.02f, false)) { return false; }
            var sameKeepOut = ParseMargins(MerchantSignpostsPlugin.SameMerchantKeepOuts.Value, "same-merchant keep-out").TryGetValue(locationPrefab, out float sameValue) ? sameValue : MerchantSignpostsPlugin.SameMerchantKeepOut.Value;
            // Every location instance is tested. Those of the requested prefab use the
            // same-merchant keep-out, and all others use their larger radius plus the location
            // margin.
            foreach (var pair in zones.m_locationInstances)
            {
                var other = pair.Value;
                if (other.m_location == null) { continue; }
                var keepOut = other.m_location.m_prefabName == locationPrefab ? sameKeepOut : Math.Max(other.m_location.m_exteriorRadius, other.m_location.m_interiorRadius) + MerchantSignpostsPlugin.LocationMargin.Value;
                if (DistanceSquared(grounded, other.m_position) < keepOut * (double)keepOut) { return false; }
            }
            return true;
        }

        /// <summary>
        /// Positions within 1 m horizontally count as the same place.
        /// </summary>
        private static bool Near(Vector3 a, Vector3 b) { return DistanceSquared(a, b) < 1.0; }

        /// <summary>
        /// Returns null when the point is acceptable, otherwise a reason. The ring test runs first
        /// and needs no terrain sampling. Height and biome name are written before the biome and
        /// water tests, so rejected points still carry them.
        /// </summary>
        private static string Check(ref Planned point, WorldGenerator world, ZoneSystem zones, List<Clearance> clearances, Heightmap.Biome biomes, float waterMargin, Trail trail, float jitter)
        {
            var radialSquared = DistanceSquared(point.Position, point.Target);
            if (!trail.WithinReach(radialSquared, jitter)) { return "ring"; }
            var grounded = point.Position;
            var biome = world.GetBiome(grounded.x, grounded.z, 0.02f, false);
            grounded.y = TerrainHeight(world, zones, grounded);
            point.Position = grounded;
            point.Height = grounded.y;
            point.Biome = biome.ToString();
            if ((biome & biomes) == 0) { return "biome"; }
            if (grounded.y <= zones.m_waterLevel + waterMargin) { return "water"; }
            string obstruction = null;
            // A same-merchant clearance ends the scan at once. A "near-location" hit only sets a
            // result and the scan continues, so a same-merchant hit later in the list still takes
            // precedence.
            foreach (var clearance in clearances)
            {
                if (DistanceSquared(grounded, clearance.Position) >= clearance.RadiusSquared) { continue; }
                if (clearance.SameMerchant) { return "same-merchant"; }
                obstruction = "near-location";
            }
            return obstruction;
        }

        /// <summary>
        /// Estimates ground height from the world generator without loaded terrain. It samples the
        /// biome at the four corners of the position's zone, and a zone with one biome uses that
        /// biome's height directly.
        /// </summary>
        internal static float TerrainHeight(WorldGenerator world, ZoneSystem zones, Vector3 position)
        {
            var size = zones.m_zoneSize;
            var center = ZoneSystem.GetZonePos(ZoneSystem.GetZone(position));
            var minX = center.x - size * 0.5f;
            var minZ = center.z - size * 0.5f;
            var southWest = world.GetBiome(minX, minZ, 0.02f, false);
            var southEast = world.GetBiome(minX + size, minZ, 0.02f, false);
            var northWest = world.GetBiome(minX, minZ + size, 0.02f, false);
            var northEast = world.GetBiome(minX + size, minZ + size, 0.02f, false);
            if (southWest == southEast && southWest == northWest && southWest == northEast)
            {
                return world.GetBiomeHeight(southWest, position.x, position.z, out _, false, true);
            }
            // Smoothed interpolation between the heights of the four corner biomes.
            var tx = Mathf.SmoothStep(0f, 1f, (position.x - minX) / size);
            // Example: at the zone centre both weights are SmoothStep(0.5) = 0.5, giving the plain
            // average of the four corner-biome heights at that position.
            var tz = Mathf.SmoothStep(0f, 1f, (position.z - minZ) / size);
            var sw = world.GetBiomeHeight(southWest, position.x, position.z, out _, false, true);
            var se = world.GetBiomeHeight(southEast, position.x, position.z, out _, false, true);
            var nw = world.GetBiomeHeight(northWest, position.x, position.z, out _, false, true);
            var ne = world.GetBiomeHeight(northEast, position.x, position.z, out _, false, true);
            return Mathf.Lerp(Mathf.Lerp(sw, se, tx), Mathf.Lerp(nw, ne, tx), tz);
        }

        /// <summary>
        /// Each row starts from the global trail and overrides fields written as "key: number"
        /// separated by ';'. Spokes are truncated toward zero, so 6.7 becomes 6. A bad field is
        /// warned about and skipped. An override that fails validation is dropped entirely, leaving
        /// the prefab on the global trail.
        /// </summary>
        internal static Dictionary<string, Trail> ParseTrails(string table, Trail global)
        {
            var trails = new Dictionary<string, Trail>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Merchants.ParsePairs(table, "trail"))
            {
                var trail = global;
                foreach (var part in pair.Value.Split(';'))
                {
                    var item = part.Trim();
                    if (item.Length == 0) { continue; }
                    var separator = item.IndexOf(':');
                    var key = separator > 0 ? item.Substring(0, separator).Trim().ToLowerInvariant() : "";
                    var valid = float.TryParse(separator > 0 ? item.Substring(separator + 1).Trim() : "", NumberStyles.Float, CultureInfo.InvariantCulture, out float number);
                    switch (key)
                    {
                        case "spokes": if (valid) { trail.Spokes = (int)number; continue; } break;
                        case "outer": if (valid) { trail.Outer = number; continue; } break;
                        case "inner": if (valid) { trail.Inner = number; continue; } break;
                        case "step": if (valid) { trail.Step = number; continue; } break;
                    }
                    Merchants.WarnOnce("[MerchantSignposts] ignoring trail field '" + item + "' for " + pair.Key + ": expected spokes, outer, inner or step with a number");
                }
                if (trail.Valid && trail.WithinLimit) { trails[pair.Key] = trail; }
                else { Merchants.WarnOnce(string.Format(CultureInfo.InvariantCulture, "[MerchantSignposts] ignoring trail override for {0}: spokes must be 1 to {1}, radii and step must be positive, inner must not exceed outer, and candidates per instance must not exceed 100000", pair.Key, MaxSpokes)); }
            }
            return trails;
        }

        internal static Dictionary<string, float> ParseWaterMargins(string table)
        {
            return ParseMargins(table, "water margin");
        }

        /// <summary>
        /// Accepts only finite numbers of zero or more. A bad row is warned about and omitted, so
        /// that prefab uses the global value.
        /// </summary>
        private static Dictionary<string, float> ParseMargins(string table, string what)
        {
            var margins = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Merchants.ParsePairs(table, what))
            {
                if (float.TryParse(pair.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out float margin) && NonNegative(margin)) { margins[pair.Key] = margin; }
                else { Merchants.WarnOnce("[MerchantSignposts] ignoring " + what + " '" + pair.Value + "' for " + pair.Key + ": must be a nonnegative number"); }
            }
            return margins;
        }

        /// <summary>
        /// Biome names are separated by '|', parsed case-insensitively and combined into one mask.
        /// A row with no recognised name is omitted, so that location keeps its own biome.
        /// </summary>
        internal static Dictionary<string, Heightmap.Biome> ParseBiomes(string table)
        {
            var result = new Dictionary<string, Heightmap.Biome>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Merchants.ParsePairs(table, "biome"))
            {
                var biomes = (Heightmap.Biome)0;
                foreach (var token in pair.Value.Split('|'))
                {
                    var item = token.Trim();
                    if (item.Length == 0) { continue; }
                    if (Enum.TryParse(item, true, out Heightmap.Biome parsed)) { biomes |= parsed; }
                    else { Merchants.WarnOnce("[MerchantSignposts] ignoring unknown biome '" + item + "' for " + pair.Key); }
                }
                if (biomes != 0) { result[pair.Key] = biomes; }
            }
            return result;
        }

        /// <summary>
        /// The gaps between successive bearings add up to a full circle: count halves of PI divided
        /// by count plus PI split by the weights. Each arc is at least PI / count wide. Example:
        /// with 4 spokes each gap is at least 45 degrees, plus its share of another 180. The
        /// epsilon keeps every weight above zero.
        /// </summary>
        private static IEnumerable<double> Bearings(System.Random random, int count)
        {
            var weights = new double[count];
            var total = 0.0;
            for (var i = 0; i < count; ++i) { total += weights[i] = random.NextDouble() + double.Epsilon; }
            // The random width of each spoke's arc removes any shared rotation without
            // letting the arcs overlap or shrink to nothing.
            var angle = random.NextDouble() * Math.PI * 2;
            for (var i = 0; i < count; ++i)
            {
                yield return angle;
                angle += Math.PI / count + Math.PI * weights[i] / total;
            }
        }

        /// <summary>
        /// Mixes the world seed with the rounded position by repeated multiply and exclusive-or.
        /// Each instance thus gets a fixed sequence of its own, and sub-metre position changes
        /// leave it unchanged.
        /// </summary>
        private static int Seed(int worldSeed, Vector3 position)
        {
            return ((((worldSeed * 397 ^ Mathf.RoundToInt(position.x)) * 397 ^ Mathf.RoundToInt(position.y)) * 397) ^ Mathf.RoundToInt(position.z));
        }

        /// <summary>
        /// Uniform in the range from minus maximum up to but excluding plus maximum.
        /// </summary>
        private static float Offset(System.Random random, float maximum)
        {
            return (float)(((random.NextDouble() * 2d) - 1d) * maximum);
        }

        private static bool Positive(float value) { return NonNegative(value) && value > 0f; }
        /// <summary>
        /// NaN and infinities fail both tests, so non-finite configuration values count as invalid.
        /// </summary>
        private static bool NonNegative(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && value >= 0f; }
    }
}
