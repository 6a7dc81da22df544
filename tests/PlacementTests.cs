/*
 * Checks the signs that sweeps build along a Haldor trail, each a board and pole pair set on the
 * ground and pointing at the next point toward the camp. It also covers decisions that survive a
 * restart until the pole setting changes, repair of edited boards, and relocation away from a
 * workbench. The last test retires and revives signs as the game drops and restores a camp. Spoke
 * picks the points, and walking there with Goto triggers the sweep that builds them.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MerchantSignposts.Tests;

public class PlacementTests
{
    /// <summary>
    /// Turns commitment off, and the other test files put it ahead of their own settings.
    /// </summary>
    internal const string NoCommitment = "[Commitment]\nEnabled = false\n";

    /// <summary>The planned points of the first Haldor spoke that has at least three, outermost first.</summary>
    internal static List<SignpostPlan.Planned> Spoke()
    {
        // Grouping by instance and spoke keeps a single trail. Sorting by descending squared
        // distance to the camp puts the outermost point first.
        var plan = SignpostPlan.Get();
        return plan.All.Where(p => p.LocationPrefab == "Vendor_BlackForest")
            .GroupBy(p => (p.InstanceId, p.Spoke)).First(g => g.Count() >= 3)
            .OrderByDescending(p => SignpostPlan.DistanceSquared(p.Position, p.Target)).ToList();
    }

    [Fact]
    public void SweepsBuildPairsOnTheGroundThatPointAlongTheTrailToTheCamp()
    {
        using var host = new Host(NoCommitment);
        var spoke = Spoke();
        foreach (var point in spoke) host.Goto(point.Position);
        // The prefix is the identity up to and including its last '/', shared by every point of
        // this spoke.
        string prefix = SignpostPlan.Identity(spoke[0]).Substring(0, SignpostPlan.Identity(spoke[0]).LastIndexOf('/') + 1);
        var boards = Host.Boards().Where(b => b.GetString("MerchantSignposts.identity").StartsWith(prefix))
            .OrderBy(b => SignpostPlan.DistanceSquared(b.GetVec3("MerchantSignposts.origin", Vector3.zero), spoke[0].Target)).ToList();
        Assert.Equal(spoke.Count, boards.Count);
        Vector3 next = spoke[0].Target;
        foreach (ZDO board in boards)
        {
            Vector3 origin = board.GetVec3("MerchantSignposts.origin", Vector3.zero);
            Assert.True(Reconciler.Near(next, board.GetVec3("MerchantSignposts.pointingTarget", Vector3.zero)));
            Assert.Equal("<color=#E3B341>Haldor</color>", board.GetString(ZDOVars.s_text));
            ZDO pole = Host.Pieces("wood_pole_log").Single(p => p.GetString("MerchantSignposts.identity") == board.GetString("MerchantSignposts.identity"));
            ZoneSystem.instance.FindFloor(origin, out float ground);
            // The pole stands 0.3 m below the floor found at the board's origin.
            Assert.Equal(ground - 0.3f, pole.GetPosition().y, 2);
            next = origin;
        }
    }

    [Fact]
    public void DecisionsKeepThePairsAcrossARestartAndAChangedPostRebuildsThem()
    {
        using var host = new Host(NoCommitment);
        host.Goto(Spoke()[0].Position);
        var before = Host.Boards().Select(b => b.m_uid).ToList();
        Assert.Single(before);
        // An unchanged restart keeps both pieces and destroys or places nothing, so the board's
        // uid stays the same.
        Assert.Contains("existing=2 pieces, destroyed=0 pieces, retired=0 pieces, unretired=0 pieces, placed=0 signposts", host.Type("restart"));
        Assert.Equal(before, Host.Boards().Select(b => b.m_uid).ToList());

        // A new pole prefab for Haldor makes the stored pair out of date. The restart rebuilds it
        // with a new board uid, the new pole name on the board, and no log pole left.
        MerchantSignpostsPlugin.PolePrefabs.Value = "Vendor_BlackForest=darkwood_pole";
        Assert.Contains("placed=1 signposts (1 rebuilt", host.Type("restart"));
        Assert.DoesNotContain(before[0], Host.Boards().Select(b => b.m_uid));
        Assert.Equal("darkwood_pole", Host.Boards().Single().GetString("MerchantSignposts.pole"));
        Assert.Single(Host.Pieces("darkwood_pole"));
        Assert.Empty(Host.Pieces("wood_pole_log"));
    }

    [Fact]
    public void ASweepRepairsAPlannedBoardsEditedTextAndAuthorship()
    {
        using var host = new Host(NoCommitment);
        host.Goto(Spoke()[0].Position);
        ZDO board = Host.Boards().Single();
        board.Set(ZDOVars.s_text, "graffiti");
        board.Set(ZDOVars.s_author, "Someone");
        // The sweep restores the planned text and resets the author to an empty string.
        Assert.Contains("repaired=1", host.Type("signpost sweep"));
        Assert.Equal("<color=#E3B341>Haldor</color>", board.GetString(ZDOVars.s_text));
        Assert.Equal("", board.GetString(ZDOVars.s_author));
    }

    [Fact]
    public void NoUnseenSignpostStaysWithinAWorkbenchsRange()
    {
        using var host = new Host(NoCommitment);
        Vector3 at = Spoke()[0].Position;
        host.Goto(at);
        host.Type("build piece_workbench");
        Assert.Contains("relocated", host.Type("signpost sweep"));
        ZDO bench = Host.Pieces("piece_workbench").Single();
        Assert.All(Host.Pieces("sign").Concat(Host.Pieces("wood_pole_log")),
            piece => Assert.True(SignpostPlan.DistanceSquared(piece.GetPosition(), bench.GetPosition()) > 25f * 25f - 4f));
        // The pair was moved, not duplicated, since exactly one board remains.
        Assert.Single(Host.Boards());
    }

    [Fact]
    public void ASeenSignpostToADiscardedCampRetiresAnUnseenOneGoesAndARevivedCampRevivesIt()
    {
        using var host = new Host(NoCommitment);
        var plan = SignpostPlan.Get();
        var camps = plan.Instances.Where(i => i.Prefab == "Vendor_BlackForest").ToList();
        var seen = plan.All.First(p => p.InstanceId == camps[0].Id);
        var unseen = plan.All.First(p => p.InstanceId == camps[1].Id);
        host.Goto(seen.Position);
        host.Goto(unseen.Position);
        ZDO seenBoard = Host.Boards().Single(b => b.GetString("MerchantSignposts.identity") == SignpostPlan.Identity(seen));
        // The seen flag is set by hand on the board; the unseen point's board keeps it unset.
        seenBoard.Set("MerchantSignposts.seen", true);

        // Another candidate's camp spawns: the game places it and drops the other candidates.
        var placed = camps[2];
        var zones = ZoneSystem.instance;
        // The discarded camp's instance is kept so it can be put back later.
        var discarded = zones.m_locationInstances.Single(pair => pair.Value.m_location.m_prefabName == "Vendor_BlackForest" && Reconciler.Near(pair.Value.m_position, seen.Target));
        // Walking to camps[2] spawns that camp. The sweep retires the seen pair, two pieces with
        // the moved-on text, and removes the unseen pair outright.
        string sweep = host.Goto(placed.Position);
        Assert.Contains("retired=2 pieces", sweep);
        Assert.Equal("<color=#E3B341>Haldor has moved on</color>", seenBoard.GetString(ZDOVars.s_text));
        Assert.True(seenBoard.GetBool("MerchantSignposts.retired"));
        Assert.DoesNotContain(Host.Boards(), b => b.GetString("MerchantSignposts.identity") == SignpostPlan.Identity(unseen));

        // Restoring the instance lets the next sweep unretire both pieces and give back the plain
        // text.
        zones.m_locationInstances.Add(discarded.Key, discarded.Value);
        Assert.Contains("unretired=2 pieces", host.Type("signpost sweep"));
        Assert.Equal("<color=#E3B341>Haldor</color>", seenBoard.GetString(ZDOVars.s_text));
        Assert.False(seenBoard.GetBool("MerchantSignposts.retired"));
    }
}
