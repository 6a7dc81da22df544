/*
 * Tests the rules that decide where a sign may stand. These are the minimum spacing between
 * planned points, the order and outcomes of the position search, and the obstacle index that
 * blocks trees and keeps signs out of bases. They also cover the ground height read from
 * terrain-compiler data and the reading back of saved placement decisions. Edits writes a terrain
 * payload by hand so the ground test controls both the level and the operation count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MerchantSignposts.Tests;

public class PlacementRuleTests
{
    [Fact]
    public void PlannedSignsKeepTheMinimumDistanceAndTheDroppedOnesAreTallied()
    {
        using var host = new Host();
        var plan = SignpostPlan.Get();
        foreach (var a in plan.All)
            Assert.DoesNotContain(plan.All, b => SignpostPlan.Identity(a) != SignpostPlan.Identity(b) && SignpostPlan.DistanceSquared(a.Position, b.Position) < 75d * 75d);
        int spaced = plan.Rejections.Count(r => r.Reason == "near-sign");
        Assert.True(spaced > 0);
        // Each near-sign rejection is counted exactly once in the Spacing totals of the
        // per-merchant tallies.
        Assert.Equal(spaced, plan.Tallies.Values.Sum(t => t.Spacing));
    }

    [Fact]
    public void TheSearchTakesTheNearestClearSpotStopsAtAnUnknownOneAndElseOmits()
    {
        var tried = new List<Vector3>();
        var placed = PlacementSearch.Select(Vector3.zero, 15f, probe =>
        {
            tried.Add(probe);
            return probe == new Vector3(0f, 0f, 10f) ? PlacementSearch.Probe.Clear : PlacementSearch.Probe.Obstructed;
        });
        Assert.Equal(PlacementSearch.Outcome.Placed, placed.Outcome);
        Assert.Equal(new Vector3(0f, 0f, 10f), placed.Position);
        // The search probes the centre first and then 10 m offsets in this order, stopping at the
        // first clear probe, so (0, 0, 10) is both the result and the last spot tried.
        Assert.Equal(new[] { Vector3.zero, new Vector3(-10f, 0f, 0f), new Vector3(0f, 0f, -10f), new Vector3(0f, 0f, 10f) }, tried);

        // The centre is rejected, and the first unknown probe, at (-10, 0, 0), ends the search as
        // Pending at that spot without trying further.
        var pending = PlacementSearch.Select(Vector3.zero, 15f, probe => probe == Vector3.zero ? PlacementSearch.Probe.Rejected : PlacementSearch.Probe.Unknown);
        Assert.Equal((PlacementSearch.Outcome.Pending, new Vector3(-10f, 0f, 0f)), (pending.Outcome, pending.Position));
        // When every probe is obstructed, the outcome is Omitted and the position stays at the
        // given centre.
        var omitted = PlacementSearch.Select(new Vector3(5f, 0f, 5f), 15f, _ => PlacementSearch.Probe.Obstructed);
        Assert.Equal((PlacementSearch.Outcome.Omitted, new Vector3(5f, 0f, 5f)), (omitted.Outcome, omitted.Position));
        // Nine offsets fit a 10 m grid within 15 m: the centre, four at 10 m and four diagonals at
        // about 14.1 m.
        Assert.Equal(9, PlacementSearch.Offsets(15f, true).Count);
        Assert.Empty(PlacementSearch.Offsets(60f, true));
    }

    [Fact]
    public void ObstaclesBlockASignStationsKeepItOutOfBasesAndUngeneratedZonesLeaveItUnknown()
    {
        using var host = new Host(PlacementTests.NoCommitment);
        var camp = SignpostPlan.Get().Instances.First(i => i.Prefab == "Vendor_BlackForest");
        host.Goto(camp.Position);
        host.Type("build piece_workbench");
        var generated = Reconciler.GeneratedZones(ZoneSystem.instance);
        // TryClear returns false when the box reaches a zone outside generated, such as the spot
        // 1000 m away. Otherwise it returns true and sets clear.
        var index = ObstacleIndex.Refresh(null, true, ZoneSystem.instance, generated);
        Vector3 bench = Host.Pieces("piece_workbench").Single().GetPosition();
        var trees = Host.Pieces("tree").Select(t => t.GetPosition()).ToList();
        // The sign box is 2 by 3 by 2 m, raised 1.5 m so that its base sits at the point.
        Bounds Sign(Vector3 at) => new Bounds(at + new Vector3(0f, 1.5f, 0f), new Vector3(2f, 3f, 2f));

        Vector3 tree = trees.First(t => (t - bench).magnitude < 40f);
        Assert.True(index.TryClear(Sign(tree), generated, false, out bool clear));
        Assert.False(clear);
        // Scans a 20 by 20 grid of 1 m steps around the bench for a spot more than 4 m (16 = 4²)
        // from every tree.
        Vector3 open = Enumerable.Range(0, 400).Select(i => bench + new Vector3(i % 20 - 10, 0f, i / 20 - 10))
            .First(p => trees.All(t => SignpostPlan.DistanceSquared(t, p) > 16d));
        // With the fourth argument true, the nearby workbench makes the open spot not clear; with
        // false, the same spot is clear.
        Assert.True(index.TryClear(Sign(open), generated, true, out clear));
        Assert.False(clear);
        Assert.True(index.TryClear(Sign(open), generated, false, out clear));
        Assert.True(clear);
        Assert.False(index.TryClear(Sign(bench + new Vector3(1000f, 0f, 0f)), generated, false, out _));
    }

    /// <summary>
    /// The payload is a gzip stream holding a version of 1, the operation count, four zero floats,
    /// pitch² cells and, for each cell, a true flag, the level and a zero float. The default pitch
    /// of 33 gives 1089 cells, all set to the same level.
    /// </summary>
    private static byte[] Edits(int operations, float level, int pitch = 33)
    {
        using var raw = new MemoryStream();
        using (var writer = new BinaryWriter(new GZipStream(raw, CompressionMode.Compress)))
        {
            writer.Write(1);
            writer.Write(operations);
            for (int i = 0; i < 4; i++) writer.Write(0f);
            writer.Write(pitch * pitch);
            for (int i = 0; i < pitch * pitch; i++) { writer.Write(true); writer.Write(level); writer.Write(0f); }
        }
        return raw.ToArray();
    }

    [Fact]
    public void TheGroundReadsTheZonesNewestTerrainEditsWithinEightMetresAndIgnoresBadOnes()
    {
        using var host = new Host();
        var point = new Vector3(20f, 0f, 20f);
        float generated = BuildGround.Height(point);
        ZDO Compiler(byte[] data)
        {
            // The compiler ZDO sits at its zone's position with the _TerrainCompiler hash, which
            // is how the ground lookup finds it by zone.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(ZoneSystem.GetZonePos(ZoneSystem.GetZone(point)), "_TerrainCompiler".GetStableHashCode());
            zdo.Set(ZDOVars.s_TCData, data);
            return zdo;
        }
        ZDO first = Compiler(Edits(1, 2f));
        Assert.Equal(generated + 2f, BuildGround.Height(point), 3);
        Compiler(Edits(2, 12f));
        // The compiler with two operations is taken as newest, and its level of 12 is held to 8 m,
        // giving generated + 8.
        Assert.Equal(generated + 8f, BuildGround.Height(point), 3);
        ZDOMan.instance.DestroyZDO(first);
        Compiler(new byte[] { 1, 2, 3 });
        // With the first compiler gone, the zone's newest data cannot be read, so the height falls
        // back to the generated ground and a line is logged. The level-12 compiler still exists
        // but is not used in its place.
        Assert.Equal(generated, BuildGround.Height(point), 3);
        Assert.Contains("invalid terrain edits in zone (0, 0); using generated ground", host.Output);
    }

    [Fact]
    public void DecisionsReadBackFromTheZoneControllersAndBadLinesAreDropped()
    {
        using var host = new Host(PlacementTests.NoCommitment);
        var point = PlacementTests.Spoke()[0];
        host.Goto(point.Position);
        string identity = SignpostPlan.Identity(point);
        Assert.True(PlacementStore.Load(ZoneSystem.instance).TryGet(identity, out PlacementDecision before));
        ZDO controller = PieceIndex.ZoneControllers(ZoneSystem.instance)[ZoneSystem.GetZone(before.Anchor)];
        string text = controller.GetString("MerchantSignposts.placementRecords.v1");
        // A record line starts with the Base64 of the UTF-8 identity followed by "|".
        string line = text.Split('\n').Single(l => l.StartsWith(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(identity)) + "|"));
        string[] fields = line.Split('|');
        string Changed(int field, string value) { var copy = (string[])fields.Clone(); copy[field] = value; return string.Join("|", copy); }
        controller.Set("MerchantSignposts.placementRecords.v1", string.Join("\n", text,
            Changed(0, ""), Changed(0, "!!"), Changed(3, "4"), Changed(6, "1,2"), string.Join("|", fields.Take(8))));
        host.Type("restart");

        var store = PlacementStore.Load(ZoneSystem.instance);
        Assert.True(store.TryGet(identity, out PlacementDecision after));
        Assert.Equal((before.LocationPrefab, before.Fingerprint, before.Outcome, before.Found, before.Retired, before.Target, before.Anchor, before.Position),
            (after.LocationPrefab, after.Fingerprint, after.Outcome, after.Found, after.Retired, after.Target, after.Anchor, after.Position));
        // The zone holds as many records as the original text had lines, so every bad line was
        // dropped and none was counted twice.
        Assert.Equal(text.Split('\n').Length, store.Records.Count(r => ZoneSystem.GetZone(r.Anchor).Equals(ZoneSystem.GetZone(before.Anchor))));
    }
}
