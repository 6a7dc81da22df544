/*
 * Checks how a destroyed signpost is recorded, withheld and later restored under each restoration
 * setting. Broken starts a world with commitment off, walks to the outermost point of a Haldor
 * spoke and breaks a piece there. Each test then checks one mode: never rebuilt by default,
 * rebuilt at the next server start, or rebuilt after a delay on the world clock. Records are kept
 * as text under RecordsKey on the zone controller ZDO, one line per record with |-separated
 * fields, the first being the Base64 of the identity. Tests corrupt or clear that text and check
 * what a restart or a save makes of it.
 */
using System;
using System.Linq;
using System.Text;
using UnityEngine;
using Xunit;

namespace MerchantSignposts.Tests;

public class DestroyedTests
{
    private const string RecordsKey = "MerchantSignposts.destroyedRecords.v1";

    /// <summary>
    /// Settings are appended under a [Placement] header, so only keys of that section may be
    /// passed. The caller receives the Host undisposed and takes ownership with a using
    /// declaration.
    /// </summary>
    private static (Host host, SignpostPlan.Planned point) Broken(string settings = "")
    {
        var host = new Host(PlacementTests.NoCommitment + "[Placement]\n" + settings);
        var point = PlacementTests.Spoke()[0];
        host.Goto(point.Position);
        Assert.Matches(@"\[MerchantSignposts\] destroyed signpost Haldor spoke \d+ point \d+ withheld; restoration=", host.Type("break"));
        return (host, point);
    }

    /// <summary>
    /// Counts the sign and wood_pole_log pieces that carry the point's identity: 2 means the pair
    /// is standing, 0 means both halves are gone.
    /// </summary>
    private static int Standing(SignpostPlan.Planned point) =>
        Host.Pieces("sign").Concat(Host.Pieces("wood_pole_log")).Count(p => p.GetString("MerchantSignposts.identity") == SignpostPlan.Identity(point));

    [Fact]
    public void ABrokenHalfIsRecordedItsOtherHalfRemovedAndNeverRebuilt()
    {
        var (host, point) = Broken();
        using var _ = host;
        // The last sweep of Haldor's camp reports the point withheld and not repaired, so the
        // surviving half was removed rather than fixed.
        Assert.Contains("withheld=1, repaired=0", host.Output.Split('\n').Last(l => l.Contains("sweep Vendor_BlackForest")));
        Assert.Equal(0, Standing(point));
        Assert.Contains("withheld points=1, restored=0", host.Type("restart"));
        Assert.Equal(0, Standing(point));
    }

    [Fact]
    public void NextServerStartRebuildsAtTheFirstSweepOfTheNextSession()
    {
        var (host, point) = Broken("DestroyedSignRestoration = NextServerStart\n");
        using var _ = host;
        // A sweep in the same session rebuilds nothing. After a restart, the first sweep of the
        // new session brings back both halves.
        host.Type("signpost sweep");
        Assert.Equal(0, Standing(point));
        Assert.Contains("restored=1", host.Type("restart"));
        Assert.Equal(2, Standing(point));
    }

    [Fact]
    public void AfterDelayRebuildsOnceTheDelayHasPassedOnTheWorldClock()
    {
        // 0.1 hours is 360 seconds. Taking wait in seconds, the first wait of 300 falls short and
        // the further 100 (400 in total) passes the delay, which is what separates the two sweeps.
        var (host, point) = Broken("DestroyedSignRestoration = AfterDelay\nDestroyedSignRestorationDelayHours = 0.1\n");
        using var _ = host;
        host.Type("wait 300");
        host.Type("signpost sweep");
        Assert.Equal(0, Standing(point));
        host.Type("wait 100");
        Assert.Contains("restored=1", host.Type("signpost sweep"));
        Assert.Equal(2, Standing(point));
    }

    [Fact]
    public void ThePluginsOwnRemovalsAreNeverRecorded()
    {
        using var host = new Host(PlacementTests.NoCommitment);
        host.Goto(PlacementTests.Spoke()[0].Position);
        // A new colour makes the restart rebuild the board. That removal is the plugin's own, so
        // DestroyedStore stays empty and no withheld line is logged.
        MerchantSignpostsPlugin.TextColors.Value = "Vendor_BlackForest=#123456";
        Assert.Contains("(1 rebuilt", host.Type("restart"));
        Assert.Equal("<color=#123456>Haldor</color>", Host.Boards().Single().GetString(ZDOVars.s_text));
        Assert.Equal(0, DestroyedStore.Count);
        Assert.DoesNotContain("withheld; restoration", host.Output);
    }

    [Fact]
    public void TheSaveRechecksTheRecordsOntoTheCurrentControllers()
    {
        var (host, point) = Broken();
        using var _ = host;
        // The record is kept on the controller of the zone that holds the point, looked up by that
        // point's zone.
        ZDO controller = PieceIndex.ZoneControllers(ZoneSystem.instance)[ZoneSystem.GetZone(point.Position)];
        string records = controller.GetString(RecordsKey);
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes(SignpostPlan.Identity(point))), records);
        // Wiping the controller's text stands for lost records. The destroyed save recheck must
        // rewrite that one zone with exactly the earlier text, while the placement recheck has
        // nothing to rewrite.
        controller.Set(RecordsKey, "");
        string saved = host.Type("save");
        Assert.Contains("[MerchantSignposts] destroyed save recheck: zones checked=1, zones rewritten=1", saved);
        Assert.Matches(@"\[MerchantSignposts\] placement save recheck: zones checked=\d+, zones rewritten=0", saved);
        Assert.Equal(records, controller.GetString(RecordsKey));
    }

    [Fact]
    public void RecordsReadBackFromTheControllersTextAndBadLinesAreDropped()
    {
        var (host, point) = Broken();
        using var _ = host;
        ZDO controller = PieceIndex.ZoneControllers(ZoneSystem.instance)[ZoneSystem.GetZone(point.Position)];
        string good = controller.GetString(RecordsKey);
        string[] fields = good.Split('|');
        // Appends four bad variants of the good line: the first four fields only, an identity "!!"
        // that is not Base64, an empty second field, and an extra trailing field. The restart
        // still finds exactly one withheld point, and the save writes back only the good line.
        controller.Set(RecordsKey, string.Join("\n", good,
            string.Join("|", fields.Take(4)),
            "!!|" + string.Join("|", fields.Skip(1)),
            fields[0] + "||" + string.Join("|", fields.Skip(2)),
            string.Join("|", fields.Take(4)) + "|soon"));
        Assert.Contains("withheld points=1", host.Type("restart"));
        Assert.True(DestroyedStore.IsMarked(SignpostPlan.Identity(point)));
        host.Type("save");
        Assert.Equal(good, controller.GetString(RecordsKey));
    }

    [Fact]
    public void AnUnidentifiedRecordTakesItsPointsIdentityAndARecordWhoseCampIsGoneIsPruned()
    {
        using var host = new Host(PlacementTests.NoCommitment);
        var point = PlacementTests.Spoke()[0];
        host.Goto(point.Position);
        ZDO board = Host.Boards().Single(b => b.GetString("MerchantSignposts.identity") == SignpostPlan.Identity(point));
        // Blanking the identity leaves the record unidentified. Record accepts it at time 0, but
        // nothing is marked until IsWithheld matches the record to the point, and from then on it
        // carries the point's identity.
        board.Set("MerchantSignposts.identity", "");
        Assert.True(DestroyedStore.Record(board, 0));
        Assert.False(DestroyedStore.IsMarked(SignpostPlan.Identity(point)));
        Assert.True(DestroyedStore.IsWithheld(point, point.Position));
        Assert.True(DestroyedStore.IsMarked(SignpostPlan.Identity(point)));

        // Removing the location instance at the point's target makes its camp gone, so the next
        // sweep prunes the record instead of withholding the point.
        var camp = ZoneSystem.instance.m_locationInstances.Single(pair => Reconciler.Near(pair.Value.m_position, point.Target));
        ZoneSystem.instance.m_locationInstances.Remove(camp.Key);
        Assert.Contains("withheld points=0, restored=0, pruned=1", host.Type("signpost sweep"));
    }
}
