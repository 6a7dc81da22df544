/*
 * Drives the sign trigger and merchant commitment through a Host harness. Signs are written, the
 * game is advanced with wait commands, and then the sign text, the log and the placed pieces are
 * checked. Settings arrive as ini-style text and admins as a newline-separated list. The
 * commitment tests expect ZoneSystem's location instances to shrink to the one camp a player saw.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace MerchantSignposts.Tests;

public class TriggerTests
{
    private const string Trigger = "[Trigger]\nEnabled = true\n";

    [Fact]
    public void AnAdminsTriggerSignIsConsumedAndReplacedByASignpost()
    {
        using var host = new Host(Trigger, admins: "Player\n");
        // The trigger is acted on only as the game advances, so the output of the write and of the
        // wait are joined.
        string output = host.Type("write !signpost Haldor") + host.Type("wait 2");
        Assert.Contains("[MerchantSignposts] trigger 'Haldor' on sign", output);
        Assert.Contains("[MerchantSignposts] Haldor: nearest instance at", output);
        Assert.Contains("[MerchantSignposts] placed '<color=#E3B341>Haldor</color>'", output);
        ZDO board = Host.Pieces("sign").Single();
        // The built sign carries the manual flag, and exactly one log pole is built with it.
        Assert.True(board.GetBool("MerchantSignposts.manual"));
        Assert.Single(Host.Pieces("wood_pole_log"));

        // A sign the plug-in built is never a trigger.
        board.Set(ZDOVars.s_text, "!signpost Hildir");
        // Even with a valid command written on it, the plug-in's own sign stays a signpost and no
        // second sign appears.
        Assert.DoesNotContain("trigger 'Hildir'", host.Type("wait 3"));
        Assert.Single(Host.Pieces("sign"));
    }

    [Fact]
    public void OtherwiseTheSignsTextIsReplacedByAReplyThatIsNeverReadAgain()
    {
        using var host = new Host(Trigger, admins: "Player\n");
        var replies = new Dictionary<string, string>
        {
            ["!signpost"] = "usage: !signpost <merchant>",
            ["!signpost Nobody"] = "signpost: unknown 'Nobody'",
            ["!SIGNPOST Nobody at all, not even somebody else here"] = "signpost: unknown 'Nobody at all, not even somebod",
        };
        foreach (var pair in replies)
        {
            ZDO sign = Game.WriteSign(pair.Key);
            host.Type("wait 2");
            Assert.Equal(pair.Value, sign.GetString(ZDOVars.s_text));
            Assert.True(sign.IsValid());
        }
        // Triggers are counted before and after six more seconds. Equal counts show a reply is not
        // parsed again, and three means one trigger per sign.
        int triggers = host.Output.Split('\n').Count(l => l.Contains("] trigger '"));
        host.Type("wait 6");
        Assert.Equal(triggers, host.Output.Split('\n').Count(l => l.Contains("] trigger '")));
        Assert.Equal(3, triggers);
    }

    [Fact]
    public void OnlyAdminsTriggerAndABlankAuthorIsNoAdmin()
    {
        using var host = new Host(Trigger, admins: "Someone\n");
        ZDO sign = Game.WriteSign("!signpost Haldor");
        ZDO blank = Game.WriteSign("!signpost Haldor");
        // An empty author must fail the admin check rather than match anything.
        blank.Set(ZDOVars.s_author, "");
        host.Type("wait 2");
        Assert.Equal("signpost: admins only", sign.GetString(ZDOVars.s_text));
        Assert.Equal("signpost: admins only", blank.GetString(ZDOVars.s_text));
        Assert.Empty(Host.Boards());
    }

    [Fact]
    public void APrefixMustStartWithASymbolAndABadOneWarnsOnceAndTurnsTheTriggerOff()
    {
        // A prefix made of letters is invalid, so the sign is left untouched and a single warning
        // is logged.
        using var host = new Host(Trigger + "TriggerPrefix = signpost\n", admins: "Player\n");
        ZDO sign = Game.WriteSign("signpost Haldor");
        host.Type("wait 6");
        Assert.Equal("signpost Haldor", sign.GetString(ZDOVars.s_text));
        Assert.Single(host.Output.Split('\n'), l => l.Contains("invalid [Trigger] TriggerPrefix 'signpost'"));
        // TryGet trims surrounding spaces and rejects blank or null input.
        Assert.True(TriggerPrefixRule.TryGet(" #sp ", out string prefix));
        Assert.Equal("#sp", prefix);
        Assert.False(TriggerPrefixRule.TryGet("  ", out _));
        Assert.False(TriggerPrefixRule.TryGet(null, out _));
    }

    [Fact]
    public void APlayerNearAnUnseenBoardMarksItSeenAndCommitsTheMerchantToItsCamp()
    {
        using var host = new Host();
        var plan = SignpostPlan.Get();
        // Takes the highest-index plan point of one Haldor camp and any point of a different camp.
        var point = plan.All.Where(p => p.LocationPrefab == "Vendor_BlackForest").OrderByDescending(p => p.Index).First();
        var other = plan.All.First(p => p.LocationPrefab == "Vendor_BlackForest" && p.InstanceId != point.InstanceId);
        int camps = plan.Instances.Count(i => i.Prefab == "Vendor_BlackForest");
        // With commitment off, visiting the other camp only places its board.
        MerchantSignpostsPlugin.CommitmentEnabled.Value = false;
        host.Goto(other.Position);
        Assert.Contains(Host.Boards(), b => b.GetString("MerchantSignposts.identity") == SignpostPlan.Identity(other));
        MerchantSignpostsPlugin.CommitmentEnabled.Value = true;
        string output = host.Goto(point.Position) + host.Type("wait 2");
        // Every other camp of the prefab is counted as a discarded candidate.
        Assert.Matches($@"\[MerchantSignposts\] committed Haldor at \S+ on Player's sighting, {camps - 1} candidates discarded", output);
        ZDO board = Host.Boards().Single(b => b.GetString("MerchantSignposts.identity") == SignpostPlan.Identity(point));
        Assert.True(board.GetBool("MerchantSignposts.seen"));
        Assert.Single(ZoneSystem.instance.m_locationInstances.Values, i => i.m_location.m_prefabName == "Vendor_BlackForest");
        Assert.Contains("  candidates=24 ", host.Type("signpost plan Haldor"));
        // The other camp's board, placed earlier, is removed by the commit.
        Assert.DoesNotContain(Host.Boards(), b => b.GetString("MerchantSignposts.identity") == SignpostPlan.Identity(other));
    }

    [Fact]
    public void ACommitLeavesAPlacedCampAndATargetWithNoCandidateAlone()
    {
        using var host = new Host();
        var instances = ZoneSystem.instance.m_locationInstances;
        var haldor = instances.Values.Where(i => i.m_location.m_prefabName == "Vendor_BlackForest").ToList();
        // No camp lies at this position, so nothing is removed.
        Commitment.Commit("Vendor_BlackForest", new Vector3(1f, 0f, 1f), "Player");
        Assert.Equal(haldor.Count, instances.Values.Count(i => i.m_location.m_prefabName == "Vendor_BlackForest"));
        // While any camp is already placed, the commit leaves every camp alone.
        haldor[1].m_placed = true;
        Commitment.Commit("Vendor_BlackForest", haldor[0].m_position, "Player");
        Assert.Equal(haldor.Count, instances.Values.Count(i => i.m_location.m_prefabName == "Vendor_BlackForest"));
        haldor[1].m_placed = false;
        Commitment.Commit("Vendor_BlackForest", haldor[0].m_position, "Player");
        Assert.Single(instances.Values, i => i.m_location.m_prefabName == "Vendor_BlackForest");
        // The location ID cache is pruned to the committed camp too.
        Assert.DoesNotContain(ZoneSystem.instance.m_locationIDCache["Vendor_BlackForest"], i => i != haldor[0]);
    }
}
