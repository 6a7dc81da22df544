/*
 * Keeps server-side signposts, each a pole piece and a board piece stored as ZDOs, in line with
 * the placement plan. Update runs a Sweep once a request is due, and resets all cached state
 * whenever the ZNet instance changes. Sweep gathers pieces through PieceIndex and revives retired
 * pairs whose camp is live again. It then spreads seen and retired marks across pairs and resolves
 * the plan, after which it retires or destroys pieces that lost their place and places the
 * resolved points. Last it moves seen legacy pairs out of obstructions, repairs board text and
 * logs per-location tallies. Two Harmony patches keep the shared obstacle index and PieceIndex
 * current as ZDOs are destroyed or deserialized between sweeps.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MerchantSignposts
{
    // Incremental, server-only reconciliation driven by invalidations: a sweep requested now runs
    // no sooner than two frames later. Requests made while a sweep is running are ignored.
    //
    // A signpost belongs to its worldgen location. When its camp is gone, a seen signpost is
    // retired and keeps its board; an unseen one is destroyed. A retired signpost whose camp
    // returns is revived.
    [HarmonyPatch]
    internal static class Reconciler
    {
        /// <summary>
        /// Starts true, so the first Update that passes every guard sweeps without any prior
        /// request.
        /// </summary>
        private static bool _requested = true;
        /// <summary>
        /// Frame number before which a pending request may not run; 0 means the next eligible
        /// Update runs it.
        /// </summary>
        private static int _notBeforeFrame;
        /// <summary>
        /// ORed across requests in Request, so a rebuild asked for earlier is not cancelled by a
        /// later extending-only request before the sweep runs.
        /// </summary>
        private static bool _rebuildIndex = true;

        // Single-player can outlive and replace a ZNet session without a destroy pass; treat object
        // identity as the session boundary so cached state cannot leak.
        private static ZNet _session;

        /// <summary>
        /// Set during each sweep as soon as the plan is resolved, and cleared on a session change;
        /// it is the same object whose Decisions the relocation pass later adds legacy records to.
        /// </summary>
        internal static ResolvedSignpostPlan LastResolved;

        /// <summary>
        /// Field accessor for the zone system's set of generated zones; PlaceResolved and the
        /// obstacle checks use it to wait for unbuilt areas.
        /// </summary>
        internal static AccessTools.FieldRef<ZoneSystem, HashSet<Vector2s>> GeneratedZones
        {
            get { return GameFields.GeneratedZones; }
        }

        /// <summary>
        /// Full request: the obstacle index is rebuilt on the next sweep. With immediate set, the
        /// two-frame delay is dropped.
        /// </summary>
        internal static void RequestSweep(bool immediate = false)
        {
            Request(immediate, true);
        }

        // Extending prefabs changes appearance but cannot move piece collision; keep the index.
        internal static void RequestExtendingSweep()
        {
            Request(false, false);
        }

        /// <summary>
        /// The deadline only moves forward. Requests at frames 100 and 101 give deadlines of 102
        /// and then 103, so a burst becomes one sweep two frames after its last request. An
        /// immediate request resets the deadline to 0 and overrides any delay.
        /// </summary>
        private static void Request(bool immediate, bool rebuild)
        {
            if (_sweeping) return;
            _requested = true;
            _rebuildIndex |= rebuild;
            _notBeforeFrame = immediate ? 0 : System.Math.Max(_notBeforeFrame, Time.frameCount + 2);
        }

        /// <summary>
        /// Everything below requires a server with ZDOMan, ZNetScene and world placement enabled.
        /// Client or disabled sessions only track the session and refresh merchants.
        /// </summary>
        internal static void Update()
        {
            var session = ZNet.instance;
            // A null instance also counts as a change, so every call without a session repeats the
            // reset. The reset re-arms a rebuilding sweep with no delay for whatever session comes
            // next.
            if (session == null || !ReferenceEquals(session, _session))
            {
                _session = session;
                _warnedUnnetworked.Clear();
                SignpostPlan.Reset();
                Merchants.Reset();
                LastResolved = null;
                _obstacles = null;
                _requested = true;
                _rebuildIndex = true;
                _notBeforeFrame = 0;
            }
            // Merchant data is refreshed on the server even when world placement is switched off,
            // since this runs before that check.
            if (session != null && session.IsServer()) Merchants.Refresh();
            if (session == null || !session.IsServer() || ZDOMan.instance == null
                || ZNetScene.instance == null || !MerchantSignpostsPlugin.WorldPlacement.Value)
                return;

            SignpostPlan plan = SignpostPlan.Get();
            // A null plan leaves the request pending and retries on a later call. Only a plan that
            // exists can consume the request.
            if (plan == null || !_requested || Time.frameCount < _notBeforeFrame) return;
            if (!plan.Valid)
            {
                _requested = false;   // held until a restart applies the corrected configuration
                MerchantSignpostsPlugin.Log.LogWarning(
                    "[MerchantSignposts] placement paused: invalid Placement configuration, sweep skipped; correct the settings and restart");
                return;
            }

            // The request and the rebuild flag are consumed before Sweep runs, so they stay
            // consumed if it throws. _sweeping makes Request ignore anything asked for during the
            // sweep.
            _requested = false;
            bool rebuildIndex = _rebuildIndex;
            _rebuildIndex = false;
            _sweeping = true;
            bool published = false;
            try
            {
                Sweep(plan, rebuildIndex);
                published = true;
            }
            catch (System.Exception ex)
            {
                // Leave _requested false: a failure is a bug, and re-requesting it would replay the
                // full sweep every two frames.
                MerchantSignpostsPlugin.Log.LogError("[MerchantSignposts] sweep failed: "
                    + ex.GetType().Name + "\n" + ex.StackTrace);
            }
            finally
            {
                _sweeping = false;
                // A sweep that threw may have stored a half-updated index in _obstacles. Dropping
                // it keeps that index out of the next sweep, and that sweep runs with no cached
                // index.
                if (!published) _obstacles = null;
            }
        }

        /// <summary>
        /// Runs before the game handles a destroyed ZDO, so both indexes forget it while it is
        /// still in the ZDO manager.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(ZDOMan), "HandleDestroyedZDO")]
        private static void BeforeHandleDestroyedZDO(ZDOID uid)
        {
            _obstacles?.Remove(uid);
            PieceIndex.Remove(uid);
        }

        /// <summary>
        /// Each deserialized ZDO is offered to the cached obstacle index as a possible station.
        /// Nothing is recorded while no index is cached.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZDO), "Deserialize")]
        private static void AfterDeserializeZDO(ZDO __instance)
        {
            _obstacles?.AddStation(__instance);
        }

        /// <summary>
        /// Unnetworked vegetation names already reported in this session. Only names added here for
        /// the first time are logged, and a session change clears the set.
        /// </summary>
        private static readonly HashSet<string> _warnedUnnetworked = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// True only while Sweep runs; Request checks it.
        /// </summary>
        private static bool _sweeping;
        /// <summary>
        /// Obstacle index carried from one sweep to the next. It is passed back into
        /// ResolvedSignpostPlan.Build and replaced with the index Build returns.
        /// </summary>
        private static ObstacleIndex _obstacles;

        /// <summary>
        /// The order matters. Revival comes before the pair-mark pass so revived halves are not
        /// retired again. Resolution and legacy adoption come before the retire/destroy pass, which
        /// prunes the lists PlaceResolved and the relocation pass work on.
        /// </summary>
        private static void Sweep(SignpostPlan plan, bool rebuildIndex)
        {
            var signs = PieceIndex.Find(new[] { MerchantSignpostsPlugin.SignPrefab.Value });
            var signZdoIds = new HashSet<ZDOID>();
            // Poles and boards are later walked as one sequence by Combine; this set is how a ZDO
            // is told to be a board.
            foreach (ZDO board in signs) signZdoIds.Add(board.m_uid);
            // Pole prefabs named on existing boards are added to the configured ones, so poles of
            // a prefab no longer configured are still found and handled.
            HashSet<string> polePrefabs = Merchants.PolePrefabs();
            foreach (ZDO board in signs)
            {
                string pole = board.GetString(SignpostBuilder.PoleKey);
                if (pole.Length > 0) polePrefabs.Add(pole);
            }
            var poles = PieceIndex.Find(polePrefabs);

            var counts = new Dictionary<string, Counts>();
            // Each configured merchant location gets a tally up front, so it appears in the log
            // even with no pieces.
            foreach (Merchants.Merchant merchant in Merchants.Parse(MerchantSignpostsPlugin.MerchantTable.Value))
                counts[merchant.LocationPrefab] = new Counts();

            // Planned boards grouped by their stored origin. The key is the exact Vector3, so a
            // pole finds companions below only if its origin equals the board's exactly, not
            // merely within Near.
            var byOrigin = new Dictionary<Vector3, List<ZDO>>();
            foreach (ZDO board in signs)
                if (PlannedPiece(board) && board.GetVec3(SignpostBuilder.OriginKey, out Vector3 origin))
                {
                    if (!byOrigin.TryGetValue(origin, out List<ZDO> at)) byOrigin[origin] = at = new List<ZDO>();
                    at.Add(board);
                }

            PlacementStore placements = PlacementStore.Load(ZoneSystem.instance);
            // Revived pairs get RetiredKey false here, so the pass below no longer sees them as
            // retired.
            Unretire(plan, signs, poles, signZdoIds, byOrigin, placements, counts);
            // A pair with one retired half retires the other half too; seen marks spread across a pair.
            var reserved = new HashSet<ZDOID>();
            // Companions share the exact origin, the location and a target within Near. If either
            // half is retired, the other half is put in reserved and retired in the main loop.
            foreach (ZDO pole in poles)
            {
                if (!PlannedPiece(pole) || !pole.GetVec3(SignpostBuilder.OriginKey, out Vector3 origin)
                    || !byOrigin.TryGetValue(origin, out List<ZDO> companions)) continue;
                foreach (ZDO board in companions)
                {
                    if (pole.GetString(SignpostBuilder.LocationKey) != board.GetString(SignpostBuilder.LocationKey)
                        || !Near(pole.GetVec3(SignpostBuilder.TargetKey, Vector3.zero),
                            board.GetVec3(SignpostBuilder.TargetKey, Vector3.zero))) continue;
                    if (board.GetBool(SignpostBuilder.SeenKey)) Commitment.Mark(pole, SignpostBuilder.SeenKey);
                    if (pole.GetBool(SignpostBuilder.SeenKey)) Commitment.Mark(board, SignpostBuilder.SeenKey);

                    if (board.GetBool(SignpostBuilder.RetiredKey) || pole.GetBool(SignpostBuilder.RetiredKey))
                    {
                        if (!pole.GetBool(SignpostBuilder.RetiredKey)) reserved.Add(pole.m_uid);
                        if (!board.GetBool(SignpostBuilder.RetiredKey)) reserved.Add(board.m_uid);
                    }
                }
            }

            // Build receives the cached index and the rebuild flag. The index it returns is kept
            // for the next sweep.
            var generated = GeneratedZones(ZoneSystem.instance);
            ResolvedSignpostPlan resolved = ResolvedSignpostPlan.Build(
                plan, signs, generated, placements, _obstacles, rebuildIndex);
            _obstacles = resolved.Obstacles;

            // Sorted with ordinal comparison so the warning text does not depend on set order.
            var newlyUnnetworked = new List<string>();
            foreach (string name in _obstacles.UnnetworkedNames)
                if (_warnedUnnetworked.Add(name)) newlyUnnetworked.Add(name);
            if (newlyUnnetworked.Count != 0)
            {
                newlyUnnetworked.Sort(System.StringComparer.Ordinal);
                MerchantSignpostsPlugin.Log.LogWarning(
                    "[MerchantSignposts] ignoring physical vegetation without a network view (signposts may be placed inside these): "
                    + string.Join(", ", newlyUnnetworked));
            }
            LastResolved = resolved;

            // Legacy pieces take the identity of the decision they match before any identity
            // comparison below. This lets BelongsToResolved, Matches and SameIdentity recognize
            // them.
            AdoptLegacy(resolved, poles, signs);

            // restored and pruned are only reported in the summary log at the end.
            DestroyedStore.Prepare(resolved.Controllers, plan,
                out int restored, out int pruned);

            // Planned positions per location. A live-camp piece near one of them is kept in the
            // main loop.
            var byLocation = new Dictionary<string, List<Vector3>>();
            foreach (SignpostPlan.Planned point in resolved.All)
            {
                if (!byLocation.TryGetValue(point.LocationPrefab, out List<Vector3> at))
                    byLocation[point.LocationPrefab] = at = new List<Vector3>();
                at.Add(point.Position);
            }
            var removed = new HashSet<ZDOID>();
            var counted = new HashSet<ZDOID>();
            var retiredPieces = new List<ZDO>();

            // Pieces with no location are never managed. The counted set keeps a ZDO that shows up
            // in both lists from being tallied or handled twice.
            foreach (ZDO zdo in Combine(poles, signs))
            {
                string location = zdo.GetString(SignpostBuilder.LocationKey);
                if (location.Length == 0) continue;
                if (!counted.Add(zdo.m_uid)) continue;

                if (!counts.TryGetValue(location, out Counts count)) counts[location] = count = new Counts();
                count.Existing++;

                // Halves retired here were paired with an already retired half in the mark pass
                // above.
                if (reserved.Contains(zdo.m_uid))
                {
                    Retire(zdo, location, signZdoIds.Contains(zdo.m_uid));
                    count.Retired++;
                    retiredPieces.Add(zdo);
                    continue;
                }
                // A retired leftover is already as good as it will ever be; never touch it.
                if (PlannedPiece(zdo) && zdo.GetBool(SignpostBuilder.RetiredKey))
                {
                    retiredPieces.Add(zdo);
                    continue;
                }

                // A piece also reaches the steps below when its camp is live but it is unseen, has
                // an origin, is not manual and has no current planned point or non-omitted
                // decision. Such a piece is destroyed.
                if (CampExists(plan, zdo))
                {
                    // Manual placements and seen or still-planned signposts stay beside a live camp.
                    if (zdo.GetBool(SignpostBuilder.ManualKey) || !zdo.GetVec3(SignpostBuilder.OriginKey, out Vector3 origin)
                        || zdo.GetBool(SignpostBuilder.SeenKey)
                        || byLocation.TryGetValue(location, out List<Vector3> rebuilt)
                            && rebuilt.Exists(p => Near(p, origin))
                        || BelongsToResolved(zdo, origin, resolved)) continue;
                }

                // Seen planned pieces only get here when their camp is gone, since a live camp
                // keeps them above. Manual pieces whose camp is gone are not planned and so go to
                // Destroy.
                if (PlannedPiece(zdo) && zdo.GetBool(SignpostBuilder.SeenKey))
                {
                    Retire(zdo, location, signZdoIds.Contains(zdo.m_uid));
                    count.Retired++;
                    retiredPieces.Add(zdo);
                }
                else
                {
                    Destroy(zdo, removed, count);
                }
            }

            // Destroyed and retired pieces are taken out, so placement only pairs against pieces
            // still in play.
            poles.RemoveAll(zdo => removed.Contains(zdo.m_uid) || retiredPieces.Contains(zdo));
            signs.RemoveAll(zdo => removed.Contains(zdo.m_uid) || retiredPieces.Contains(zdo));

            PlaceResolved(resolved, generated, poles, signs, retiredPieces, removed, counts);

            // Pending, omitted and obstructed outcomes are tallied from the resolved decisions
            // after placement, per location.
            foreach (PlacementDecision decision in resolved.Decisions.Values)
            {
                if (!counts.TryGetValue(decision.LocationPrefab, out Counts count))
                    counts[decision.LocationPrefab] = count = new Counts();
                if (decision.Outcome == ResolvedOutcome.Pending) count.Pending++;
                else if (decision.Outcome == ResolvedOutcome.Omitted) count.Omitted++;
                else if (decision.Outcome == ResolvedOutcome.RetainedObstructed) count.Obstructed++;
            }

            // Relocation records its own legacy decisions, prunes the placement store and flushes
            // it. Board repair then sees any boards it rebuilt.
            RelocateRetained(plan, resolved, generated, placements, signs, poles, retiredPieces,
                signZdoIds, removed, counts);
            RepairBoards(signs, retiredPieces, signZdoIds, removed, counts);
            DestroyedStore.Flush();

            foreach (KeyValuePair<string, Counts> c in counts)
                MerchantSignpostsPlugin.Log.LogInfo(string.Format(
                    "[MerchantSignposts] sweep {0}: existing={1} pieces, destroyed={2} pieces, retired={3} pieces, unretired={4} pieces, placed={5} signposts ({6} rebuilt, {7} relocated), pending={8}, failed={9}, omitted={10}, retained-obstructed={11}, withheld={12}, repaired={13}",
                    c.Key, c.Value.Existing, c.Value.Destroyed, c.Value.Retired, c.Value.Unretired,
                    c.Value.Placed, c.Value.Rebuilt, c.Value.Relocated, c.Value.Pending, c.Value.Failed,
                    c.Value.Omitted, c.Value.Obstructed, c.Value.Withheld, c.Value.Repaired));
            MerchantSignpostsPlugin.Log.LogInfo(string.Format(
                "[MerchantSignposts] obstacle index: saved={0}, unnetworked-prefabs={1}, stations={2}",
                resolved.Obstacles.Count, resolved.Obstacles.UnnetworkedCount, resolved.Obstacles.StationCount));
            MerchantSignpostsPlugin.Log.LogInfo(string.Format(
                "[MerchantSignposts] piece index: pieces={0}, controllers={1}, walks={2}, zones-read={3}",
                PieceIndex.Count, PieceIndex.ControllerCount, PieceIndex.Walks, PieceIndex.ZoneReads));
            MerchantSignpostsPlugin.Log.LogInfo(string.Format(
                "[MerchantSignposts] destroyed signposts: withheld points={0}, restored={1}, pruned={2}, restoration={3}",
                DestroyedStore.Count, restored, pruned,
                MerchantSignpostsPlugin.DestroyedSignRestoration.Value));
        }

        // Restore the expected text of planned boards and strip any player authorship from them.
        private static void RepairBoards(List<ZDO> signs, List<ZDO> retired, HashSet<ZDOID> boardIds,
            HashSet<ZDOID> removed, Dictionary<string, Counts> counts)
        {
            var claimed = new HashSet<ZDOID>();
            foreach (ZDO board in Combine(signs, retired))
            {
                if (!boardIds.Contains(board.m_uid) || removed.Contains(board.m_uid) || !PlannedPiece(board)
                    || !claimed.Add(board.m_uid)) continue;
                // A null expected text means there is nothing to enforce, and the board is left
                // untouched.
                string expected = Merchants.ExpectedText(board);
                if (expected == null) continue;
                bool text = board.GetString(ZDOVars.s_text, "") != expected;
                bool author = board.GetString(ZDOVars.s_author, "").Length > 0;
                bool display = board.GetString(ZDOVars.s_authorDisplayName, "").Length > 0;
                if (!text && !author && !display) continue;

                board.SetOwner(ZDOMan.GetSessionID());
                if (text) board.Set(ZDOVars.s_text, expected);
                if (author) board.Set(ZDOVars.s_author, "");
                if (display) board.Set(ZDOVars.s_authorDisplayName, "");
                counts[board.GetString(SignpostBuilder.LocationKey)].Repaired++;
            }
        }

        /// <summary>
        /// Each resolved point is handled in its own try block, so one failing point is counted and
        /// logged and the rest still run. The pole and board lists are changed in place as pieces
        /// are replaced.
        /// </summary>
        private static void PlaceResolved(
            ResolvedSignpostPlan resolved, HashSet<Vector2s> generated, List<ZDO> poles, List<ZDO> signs,
            List<ZDO> retired, HashSet<ZDOID> removed, Dictionary<string, Counts> counts)
        {
            var stamps = new Dictionary<string, string>();
            var reportedTypes = new HashSet<System.Type>();
            foreach (SignpostPlan.Planned point in resolved.All)
            {
                SignpostBuilder.Result? failedResult = null;
                try
                {
                    // Wait for the location's area to be generated before planting beside it.
                    if (!generated.Contains(ZoneSystem.GetZone(point.Position))) continue;
                    // A retired piece with this identity, or a board matching the point, blocks
                    // placement. A retired signpost is never built over.
                    string identity = SignpostPlan.Identity(point);
                    if (retired.Exists(zdo => SameIdentity(zdo, identity)
                        || Matches(zdo, point, identity, false))) continue;
                    // Matches lets only a pole with no origin match by its actual position. The
                    // legacy lookups fall back to identity alone when no full match exists.
                    ZDO pole = poles.Find(zdo => Matches(zdo, point, identity, true));
                    ZDO board = signs.Find(zdo => Matches(zdo, point, identity, false));
                    ZDO legacyPole = pole ?? poles.Find(zdo => SameIdentity(zdo, identity));
                    ZDO legacyBoard = board ?? signs.Find(zdo => SameIdentity(zdo, identity));
                    resolved.Decisions.TryGetValue(identity, out PlacementDecision decision);
                    if (!counts.TryGetValue(point.LocationPrefab, out Counts count))
                        counts[point.LocationPrefab] = count = new Counts();
                    // The withheld check uses the decision's anchor when there is one, else the
                    // point's original position. Every planned piece found for a withheld point is
                    // destroyed and removed from the lists.
                    if (DestroyedStore.IsWithheld(point,
                        decision != null ? decision.Anchor : point.OriginalPosition))
                    {
                        foreach (ZDO zdo in new[] { pole, board, legacyPole, legacyBoard })
                            if (zdo != null && PlannedPiece(zdo))
                            {
                                Destroy(zdo, removed, count);
                                poles.Remove(zdo);
                                signs.Remove(zdo);
                            }
                        count.Withheld++;
                        continue;
                    }

                    // The seen state is carried to any rebuilt pair from either existing half or
                    // from the decision.
                    bool found = pole?.GetBool(SignpostBuilder.SeenKey) == true
                                 || board?.GetBool(SignpostBuilder.SeenKey) == true
                                 || decision?.Found == true;
                    bool stale = false;
                    if (pole != null)
                    {
                        // A matched pole with no origin and no board was matched by position only.
                        // It is left alone and nothing is built.
                        if (board == null && !pole.GetVec3(SignpostBuilder.OriginKey, out _)) continue;
                        if (board != null)
                        {
                            // Label stamps are deterministic, so every instance of a location agrees on one.
                            if (!stamps.TryGetValue(point.LocationPrefab, out string stamp))
                                stamps[point.LocationPrefab] = stamp
                                    = SignpostBuilder.CurrentStamp(point.LocationPrefab, point.Label);
                            // Both halves carry the current stamp and point at the current
                            // pointing target, so the pair is kept as is and only its identity and
                            // anchor are filled in. Any difference makes the pair stale and it is
                            // rebuilt.
                            if (pole.GetString(SignpostBuilder.StampKey) == stamp
                                && board.GetString(SignpostBuilder.StampKey) == stamp
                                && PointsAt(pole, point.PointingTarget) && PointsAt(board, point.PointingTarget))
                            {
                                BackfillIdentity(pole, identity, point.OriginalPosition);
                                BackfillIdentity(board, identity, point.OriginalPosition);
                                continue;
                            }
                            stale = true;
                        }
                    }

                    float height = BuildGround.Height(point.Position);
                    // Ghost-init is opened before building, and the finally block closes it on
                    // every path, including a failed TryPlace and an exception.
                    ZNetView.StartGhostInit();
                    try
                    {
                        string text = Merchants.SignText(point.LocationPrefab, point.Label);
                        Vector3 anchor = decision != null ? decision.Anchor : point.OriginalPosition;
                        if (!SignpostBuilder.TryPlace(point.Position, height, point.Target, point.LocationPrefab,
                                text, false, out SignpostBuilder.Result built, point.PointingTarget, identity, anchor))
                            continue;
                        // Set as soon as pieces exist, so the catch can destroy a half-made pair
                        // if anything below throws. It is cleared again once the pair is recorded.
                        failedResult = built;
                        ZDO newPole = built.Pole.GetComponent<ZNetView>().GetZDO();
                        ZDO newBoard = built.Sign.GetComponent<ZNetView>().GetZDO();
                        if (found)
                        {
                            Commitment.Mark(newPole, SignpostBuilder.SeenKey);
                            Commitment.Mark(newBoard, SignpostBuilder.SeenKey);
                        }
                        // legacyPole and legacyBoard fall back to the matched pole and board, so a
                        // stale or half pair is destroyed here and replaced by the new one.
                        if (legacyPole != null)
                        {
                            Destroy(legacyPole, removed, count);
                            poles.Remove(legacyPole);
                        }
                        if (legacyBoard != null)
                        {
                            Destroy(legacyBoard, removed, count);
                            signs.Remove(legacyBoard);
                        }
                        poles.Add(newPole);
                        signs.Add(newBoard);
                        // The new ZDOs stay in the lists while the GameObjects built by TryPlace
                        // are destroyed.
                        Object.Destroy(built.Pole);
                        Object.Destroy(built.Sign);
                        failedResult = null;
                        count.Placed++;
                        if (stale) count.Rebuilt++;
                        // Squared horizontal distance from the anchor is compared with 1. A point
                        // at (0.8, 0.6) from its anchor gives 0.64 + 0.36 = 1.0 and is counted as
                        // relocated.
                        if (SignpostPlan.DistanceSquared(point.Position, anchor) >= 1.0) count.Relocated++;
                    }
                    finally { ZNetView.FinishGhostInit(); }
                }
                catch (System.Exception ex)
                {
                    if (!counts.TryGetValue(point.LocationPrefab, out Counts failedCount))
                        counts[point.LocationPrefab] = failedCount = new Counts();
                    failedCount.Failed++;
                    // The stack trace is logged only for the first exception of each type in this
                    // sweep. Later ones log just the location and type name.
                    bool first = reportedTypes.Add(ex.GetType());
                    MerchantSignpostsPlugin.Log.LogError("[MerchantSignposts] point failed in sweep for "
                        + point.LocationPrefab + ": " + ex.GetType().Name
                        + (first ? "\n" + ex.StackTrace : ""));
                    // Pieces TryPlace created before the failure are marked removed, attributed
                    // and destroyed, and their ZDOs dropped from both lists.
                    if (failedResult is SignpostBuilder.Result partial)
                        foreach (GameObject piece in new[] { partial.Pole, partial.Sign })
                        {
                            if (piece == null) continue;
                            ZDO failed = piece.GetComponent<ZNetView>()?.GetZDO();
                            if (failed != null)
                            {
                                removed.Add(failed.m_uid);
                                DestructionAttribution.Destroy(failed);
                                poles.Remove(failed);
                                signs.Remove(failed);
                            }
                            Object.Destroy(piece);
                        }
                }
            }
        }

        /// <summary>
        /// Planned means it has a location, is not manual and stores an origin. All three are
        /// required.
        /// </summary>
        internal static bool PlannedPiece(ZDO zdo)
        {
            return zdo.GetString(SignpostBuilder.LocationKey).Length > 0
                   && !zdo.GetBool(SignpostBuilder.ManualKey)
                   && zdo.GetVec3(SignpostBuilder.OriginKey, out Vector3 _);
        }

        /// <summary>
        /// False when no pointing target is stored, so such a pair always counts as stale in
        /// PlaceResolved.
        /// </summary>
        private static bool PointsAt(ZDO zdo, Vector3 target)
        {
            return zdo.GetVec3(SignpostBuilder.PointingTargetKey, out Vector3 at) && Near(at, target);
        }

        /// <summary>
        /// Ownership is taken before writing. Only boards get retired text, labelled with the
        /// merchant name when one is known and the location name otherwise.
        /// </summary>
        private static void Retire(ZDO zdo, string location, bool board)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            zdo.Set(SignpostBuilder.RetiredKey, true);
            if (board)
            {
                string label = Merchants.TryLabel(location, out string name) ? name : location;
                zdo.Set(ZDOVars.s_text, Merchants.RetiredText(location, label));
            }
        }

        private static bool CampExists(SignpostPlan plan, ZDO zdo)
        {
            return CampExists(plan, zdo.GetString(SignpostBuilder.LocationKey),
                zdo.GetVec3(SignpostBuilder.TargetKey, Vector3.zero));
        }

        /// <summary>
        /// The camp is live when the plan's live targets for the prefab include one within Near of
        /// the stored target.
        /// </summary>
        internal static bool CampExists(SignpostPlan plan, string prefab, Vector3 target)
        {
            return plan.LiveTargets.TryGetValue(prefab, out List<Vector3> live) && live.Exists(p => Near(p, target));
        }

        // A retired signpost whose camp is live again gets its normal text and state back, together
        // with its paired half.
        private static void Unretire(SignpostPlan plan, List<ZDO> signs, List<ZDO> poles, HashSet<ZDOID> boardIds,
            Dictionary<Vector3, List<ZDO>> boardsByOrigin, PlacementStore store, Dictionary<string, Counts> counts)
        {
            var revived = new List<ZDO>();
            foreach (ZDO zdo in Combine(poles, signs))
            {
                // Pieces are skipped when their camp is not live, their location has no merchant
                // label, or they were already revived as a partner.
                if (!PlannedPiece(zdo) || !zdo.GetBool(SignpostBuilder.RetiredKey) || revived.Contains(zdo)
                    || !CampExists(plan, zdo)
                    || !Merchants.TryLabel(zdo.GetString(SignpostBuilder.LocationKey), out string _)
                    || !zdo.GetVec3(SignpostBuilder.OriginKey, out Vector3 origin)) continue;
                bool isBoard = boardIds.Contains(zdo.m_uid);
                List<ZDO> partners;
                if (isBoard)
                    partners = poles.FindAll(post => Pair(post, zdo, origin));
                else if (boardsByOrigin.TryGetValue(origin, out List<ZDO> boardsHere))
                    partners = boardsHere.FindAll(other => Pair(zdo, other, origin));
                else
                    partners = new List<ZDO>();
                if (!isBoard && partners.Count == 0)
                {
                    string identity = zdo.GetString(SignpostBuilder.IdentityKey);
                    if (identity.Length == 0
                        || !plan.All.Exists(point => SignpostPlan.Identity(point) == identity)) continue;
                }
                revived.Add(zdo);
                foreach (ZDO partner in partners)
                    if (!revived.Contains(partner)) revived.Add(partner);
            }

            // Revival writes happen after the scan, so partner lookups above see the retired state
            // unchanged.
            foreach (ZDO zdo in revived)
            {
                string location = zdo.GetString(SignpostBuilder.LocationKey);
                zdo.SetOwner(ZDOMan.GetSessionID());
                zdo.Set(SignpostBuilder.RetiredKey, false);
                if (boardIds.Contains(zdo.m_uid) && Merchants.TryLabel(location, out string label))
                    zdo.Set(ZDOVars.s_text, Merchants.SignText(location, label));
                if (store.TryGet(LegacyIdentity(zdo), out PlacementDecision decision) && decision.Retired)
                {
                    decision.Retired = false;
                    store.Put(decision);
                }
                if (!counts.TryGetValue(location, out Counts count)) counts[location] = count = new Counts();
                count.Unretired++;
            }
        }

        /// <summary>
        /// Lazy sequence, poles first. Callers only read the lists while enumerating it.
        /// </summary>
        private static IEnumerable<ZDO> Combine(List<ZDO> poles, List<ZDO> signs)
        {
            foreach (ZDO pole in poles) yield return pole;
            foreach (ZDO sign in signs) yield return sign;
        }

        /// <summary>
        /// A piece with no identity can still match. With an identity it must equal the point's. A
        /// pole with no origin matches only by its actual position; a board with no origin never
        /// matches.
        /// </summary>
        private static bool Matches(ZDO zdo, SignpostPlan.Planned point, string pointIdentity, bool pole)
        {
            string identity = zdo.GetString(SignpostBuilder.IdentityKey);
            if (identity.Length > 0 && identity != pointIdentity) return false;
            if (zdo.GetString(SignpostBuilder.LocationKey) != point.LocationPrefab
                || !Near(zdo.GetVec3(SignpostBuilder.TargetKey, Vector3.zero), point.Target))
                return false;
            if (zdo.GetVec3(SignpostBuilder.OriginKey, out Vector3 origin)) return Near(origin, point.Position);
            return pole && Near(zdo.GetPosition(), point.Position);
        }

        /// <summary>
        /// An empty identity never matches anything.
        /// </summary>
        private static bool SameIdentity(ZDO zdo, string pointIdentity)
        {
            string identity = zdo.GetString(SignpostBuilder.IdentityKey);
            return identity.Length > 0 && identity == pointIdentity;
        }

        /// <summary>
        /// The identity is overwritten if it differs, but an existing anchor is never replaced.
        /// </summary>
        private static void BackfillIdentity(ZDO zdo, string identity, Vector3 anchor)
        {
            zdo.SetOwner(ZDOMan.GetSessionID());
            if (zdo.GetString(SignpostBuilder.IdentityKey) != identity)
                zdo.Set(SignpostBuilder.IdentityKey, identity);
            if (!zdo.GetVec3(SignpostBuilder.AnchorKey, out Vector3 _))
                zdo.Set(SignpostBuilder.AnchorKey, anchor);
        }

        // Pieces placed before identities existed are adopted by the decision they match.
        private static void AdoptLegacy(ResolvedSignpostPlan resolved, List<ZDO> poles, List<ZDO> signs)
        {
            var claimed = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (ZDO zdo in Combine(poles, signs))
            {
                string identity = zdo.GetString(SignpostBuilder.IdentityKey);
                if (identity.Length > 0) claimed.Add(identity);
            }
            foreach (PlacementDecision decision in resolved.Decisions.Values)
            {
                if (claimed.Contains(decision.Identity)) continue;
                foreach (ZDO zdo in Combine(poles, signs))
                {
                    if (!PlannedPiece(zdo) || zdo.GetString(SignpostBuilder.IdentityKey).Length > 0
                        || zdo.GetString(SignpostBuilder.LocationKey) != decision.LocationPrefab
                        || !Near(zdo.GetVec3(SignpostBuilder.TargetKey, Vector3.zero), decision.Target)
                        || !zdo.GetVec3(SignpostBuilder.OriginKey, out Vector3 anchor)
                        || !Near(anchor, decision.Anchor)) continue;
                    BackfillIdentity(zdo, decision.Identity, decision.Anchor);
                }
            }
        }

        /// <summary>
        /// A decision found by identity decides the result. Otherwise any non-omitted decision for
        /// the location and target whose anchor or position is near the origin keeps the piece.
        /// </summary>
        private static bool BelongsToResolved(ZDO zdo, Vector3 origin, ResolvedSignpostPlan resolved)
        {
            string identity = zdo.GetString(SignpostBuilder.IdentityKey);
            if (identity.Length > 0 && resolved.Decisions.TryGetValue(identity, out PlacementDecision decision))
                return decision.Outcome != ResolvedOutcome.Omitted;
            string location = zdo.GetString(SignpostBuilder.LocationKey);
            Vector3 target = zdo.GetVec3(SignpostBuilder.TargetKey, Vector3.zero);
            foreach (PlacementDecision candidate in resolved.Decisions.Values)
                if (candidate.Outcome != ResolvedOutcome.Omitted && candidate.LocationPrefab == location
                    && Near(candidate.Target, target)
                    && (Near(candidate.Anchor, origin) || Near(candidate.Position, origin)))
                    return true;
            return false;
        }

        /// <summary>
        /// Handles seen or retired planned pairs outside the resolved decisions. A pair is kept if
        /// its spot is clear, waits if that can't be known yet, or is rebuilt at the first clear
        /// probe. Each choice is stored as a legacy decision.
        /// </summary>
        private static void RelocateRetained(
            SignpostPlan terrain, ResolvedSignpostPlan resolved, HashSet<Vector2s> generated,
            PlacementStore store, List<ZDO> signs, List<ZDO> poles, List<ZDO> retired,
            HashSet<ZDOID> boardIds, HashSet<ZDOID> removed, Dictionary<string, Counts> counts)
        {
            // Either strand of a seen-but-displaced pair moves the whole signpost.
            var boards = new List<ZDO>(signs);
            foreach (ZDO zdo in retired)
                if (boardIds.Contains(zdo.m_uid) && !boards.Contains(zdo)) boards.Add(zdo);
            var migratablePoles = new List<ZDO>(poles);
            foreach (ZDO zdo in retired)
                if (!boardIds.Contains(zdo.m_uid) && !migratablePoles.Contains(zdo)) migratablePoles.Add(zdo);
            boards.RemoveAll(board => !PlannedPiece(board) || !(board.GetBool(SignpostBuilder.SeenKey)
                                                                || board.GetBool(SignpostBuilder.RetiredKey)));
            // Deterministic pairing, not arrival order.
            boards.Sort((left, right) => string.CompareOrdinal(
                LegacyIdentity(left), LegacyIdentity(right)));
            // Identities kept at pruning: all resolved decisions, plus every identity handled in
            // the loop below.
            HashSet<string> identities = new HashSet<string>(resolved.Decisions.Keys, System.StringComparer.Ordinal);
            // Positions already taken. Each handled pair adds its final spot, and search probes
            // closer than the minimum spacing to any of them are rejected.
            var reserved = new List<Vector3>(resolved.Reserved);
            foreach (ZDO board in boards)
            {
                if (!board.GetVec3(SignpostBuilder.OriginKey, out Vector3 origin)) continue;
                // Resolved siblings are handled by the placement pass.
                string identity = board.GetString(SignpostBuilder.IdentityKey);
                if (identity.Length > 0 && resolved.Decisions.ContainsKey(identity)) continue;
                // Pieces with no identity are keyed as "legacy:<location>:<target x>,<target
                // z>:<origin x>,<origin z>".
                if (identity.Length == 0) identity = LegacyIdentity(board);
                identities.Add(identity);
                string location = board.GetString(SignpostBuilder.LocationKey);
                Vector3 target = board.GetVec3(SignpostBuilder.TargetKey, Vector3.zero);
                Vector3 pointed = board.GetVec3(SignpostBuilder.PointingTargetKey, target);
                Vector3 anchor = board.GetVec3(SignpostBuilder.AnchorKey, origin);
                ZDO pole = migratablePoles.Find(candidate => Pair(candidate, board, origin));
                if (pole == null) continue;
                bool found = board.GetBool(SignpostBuilder.SeenKey) || pole.GetBool(SignpostBuilder.SeenKey);
                bool seenRetired = board.GetBool(SignpostBuilder.RetiredKey)
                                   || pole.GetBool(SignpostBuilder.RetiredKey);
                if (!counts.TryGetValue(location, out Counts count))
                    counts[location] = count = new Counts();
                // With no controller for the anchor, no envelope or no clearance answer, the pair
                // stays put as pending, and its origin still reserves space.
                if (!store.HasController(anchor)
                    || !SignpostBuilder.TryEnvelope(origin, origin.y, location, out Bounds ownEnvelope)
                    || !resolved.Obstacles.TryClear(ownEnvelope, generated, false, out bool clear))
                {
                    count.Pending++;
                    SaveLegacy(resolved, store,
                        LegacyDecision(identity, location, target, anchor, origin, found, seenRetired,
                            ResolvedOutcome.Pending));
                    reserved.Add(origin);
                    continue;
                }
                if (clear)
                {
                    // The pair stands clear where it is: adopt it in place.
                    BackfillIdentity(pole, identity, anchor);
                    BackfillIdentity(board, identity, anchor);
                    SaveLegacy(resolved, store,
                        LegacyDecision(identity, location, target, anchor, origin,
                            found, seenRetired, ResolvedOutcome.Placed));
                    reserved.Add(origin);
                    continue;
                }
                float radius = MerchantSignpostsPlugin.SearchRadius.Value;
                float minimum = MerchantSignpostsPlugin.MinimumSignDistance.Value;
                Vector3 grounded = origin;
                // Probes more than the search radius from the anchor are rejected, and terrain
                // relocation refines the rest. An unanswerable clearance test gives Unknown; a
                // clear candidate is kept in grounded for the rebuild.
                var search = PlacementSearch.Select(origin, radius, probe =>
                {
                    if (SignpostPlan.DistanceSquared(probe, anchor) > (double)radius * radius)
                        return PlacementSearch.Probe.Rejected;
                    if (!terrain.TryRelocateLegacy(location, target, anchor, probe, out Vector3 candidate))
                        return PlacementSearch.Probe.Rejected;
                    if (minimum > 0f && reserved.Exists(other =>
                            SignpostPlan.DistanceSquared(other, candidate) < (double)minimum * minimum))
                        return PlacementSearch.Probe.Rejected;
                    if (!SignpostBuilder.TryEnvelope(candidate, candidate.y, location, out Bounds envelope)
                        || !resolved.Obstacles.TryClear(envelope, generated, true, out bool probeClear))
                        return PlacementSearch.Probe.Unknown;
                    if (probeClear) grounded = candidate;
                    return probeClear ? PlacementSearch.Probe.Clear : PlacementSearch.Probe.Obstructed;
                });
                if (search.Outcome == PlacementSearch.Outcome.Pending)
                {
                    count.Pending++;
                    SaveLegacy(resolved, store,
                        LegacyDecision(identity, location, target, anchor, origin,
                            found, seenRetired, ResolvedOutcome.Pending));
                    reserved.Add(origin);
                    continue;
                }
                if (search.Outcome == PlacementSearch.Outcome.Omitted)
                {
                    count.Obstructed++;
                    SaveLegacy(resolved, store,
                        LegacyDecision(identity, location, target, anchor, origin,
                            found, seenRetired, ResolvedOutcome.RetainedObstructed));
                    reserved.Add(origin);
                    continue;
                }
                ZNetView.StartGhostInit();
                try
                {
                    // Keep the sign's own text if no expected text is known for it.
                    string text = Merchants.ExpectedText(board) ?? board.GetString(ZDOVars.s_text, "");
                    // A failed TryPlace counts as obstructed and leaves the old pair in place.
                    if (!SignpostBuilder.TryPlace(grounded, BuildGround.Height(grounded), target, location,
                            text, false, out SignpostBuilder.Result rebuilt, pointed, identity, anchor))
                    { count.Obstructed++; reserved.Add(origin); continue; }
                    ZDO newPole = rebuilt.Pole.GetComponent<ZNetView>().GetZDO();
                    ZDO newBoard = rebuilt.Sign.GetComponent<ZNetView>().GetZDO();
                    if (found)
                    {
                        Commitment.Mark(newPole, SignpostBuilder.SeenKey);
                        Commitment.Mark(newBoard, SignpostBuilder.SeenKey);
                    }
                    // Seen and retired marks are copied to the new pair before the old pair is
                    // destroyed.
                    if (seenRetired)
                    {
                        newPole.Set(SignpostBuilder.RetiredKey, true);
                        newBoard.Set(SignpostBuilder.RetiredKey, true);
                    }
                    Destroy(pole, removed, count);
                    Destroy(board, removed, count);
                    Object.Destroy(rebuilt.Pole);
                    Object.Destroy(rebuilt.Sign);
                    count.Placed++; count.Relocated++; reserved.Add(grounded);
                    SaveLegacy(resolved, store,
                        LegacyDecision(identity, location, target, anchor, grounded,
                            found, seenRetired, ResolvedOutcome.Placed));
                }
                finally { ZNetView.FinishGhostInit(); }
            }
            // Keep records whose camp is still live even though its type is no longer targeted.
            foreach (PlacementDecision decision in store.Records)
                if (!terrain.Targets.ContainsKey(decision.LocationPrefab)
                    && CampExists(terrain, decision.LocationPrefab, decision.Target))
                    identities.Add(decision.Identity);
            store.PruneExcept(identities);
            store.Flush();
        }

        /// <summary>
        /// The post must be planned, with an origin within Near of the given one and the board's
        /// location and target; nothing on the board itself is checked beyond those two.
        /// </summary>
        private static bool Pair(ZDO post, ZDO board, Vector3 origin)
        {
            return PlannedPiece(post) && post.GetVec3(SignpostBuilder.OriginKey, out Vector3 actual)
                && Near(actual, origin)
                && post.GetString(SignpostBuilder.LocationKey) == board.GetString(SignpostBuilder.LocationKey)
                && Near(post.GetVec3(SignpostBuilder.TargetKey, Vector3.zero),
                        board.GetVec3(SignpostBuilder.TargetKey, Vector3.zero));
        }

        /// <summary>
        /// A stored identity wins. Otherwise the key is built from location, target and origin (or
        /// the board's current position), using invariant number formatting.
        /// </summary>
        private static string LegacyIdentity(ZDO board)
        {
            string durable = board.GetString(SignpostBuilder.IdentityKey);
            if (durable.Length > 0) return durable;
            string location = board.GetString(SignpostBuilder.LocationKey);
            Vector3 target = board.GetVec3(SignpostBuilder.TargetKey, Vector3.zero);
            Vector3 origin = board.GetVec3(SignpostBuilder.OriginKey, board.GetPosition());
            return "legacy:" + location + ":"
                   + InvariantNumbers.Format(target.x) + "," + InvariantNumbers.Format(target.z) + ":"
                   + InvariantNumbers.Format(origin.x) + "," + InvariantNumbers.Format(origin.z);
        }

        /// <summary>
        /// The record is stamped with the location's current plugin fingerprint.
        /// </summary>
        private static PlacementDecision LegacyDecision(
            string identity, string location, Vector3 target, Vector3 anchor, Vector3 position,
            bool found, bool retired, ResolvedOutcome outcome)
        {
            return new PlacementDecision
            {
                Identity = identity,
                LocationPrefab = location,
                Fingerprint = SignpostBuilder.PluginFingerprint(location),
                Target = target,
                Anchor = anchor,
                Position = position,
                Found = found,
                Retired = retired,
                Outcome = outcome
            };
        }

        /// <summary>
        /// Written to the store and mirrored into resolved.Decisions, which is the object published
        /// as LastResolved.
        /// </summary>
        private static void SaveLegacy(
            ResolvedSignpostPlan resolved, PlacementStore store, PlacementDecision decision)
        {
            store.Put(decision);
            resolved.Decisions[decision.Identity] = decision;
        }

        /// <summary>
        /// Horizontal only, strict and under one unit. (0,0,0) and (0.6, 50, 0.7) give 0.36 + 0.49
        /// = 0.85 and count as near despite a height gap of 50.
        /// </summary>
        internal static bool Near(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return dx * dx + dz * dz < 1f;
        }

        /// <summary>
        /// A ZDO already in removed is neither destroyed again nor counted twice.
        /// </summary>
        private static void Destroy(ZDO zdo, HashSet<ZDOID> removed, Counts count)
        {
            if (!removed.Add(zdo.m_uid)) return;
            DestructionAttribution.Destroy(zdo);
            count.Destroyed++;
        }

        /// <summary>
        /// Per-location tallies for one sweep, reported by the summary log line.
        /// </summary>
        private sealed class Counts
        {
            internal int Existing, Destroyed, Retired, Unretired, Placed, Rebuilt, Relocated,
                Pending, Omitted, Obstructed, Withheld, Repaired, Failed;
        }
    }
}
