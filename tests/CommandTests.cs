/*
 * Drives the signpost console command through a Host and checks both its text replies and the
 * pieces it leaves in the world. The tests cover a manual signpost placed at the player toward the
 * nearest camp or toward a given x z, malformed input that places nothing, the plan report before
 * and after a point resolves, the sweep that only a host may start, longest-name matching of
 * merchants, and coordinate parsing. Each test owns its Host through a using declaration and reads
 * results back only from host.Type output and Host.Pieces.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace MerchantSignposts.Tests;

public class CommandTests
{
    [Fact]
    public void SignpostPlacesAManualSignpostAtThePlayerPointingAtTheNearestCampOrAtXZ()
    {
        using var host = new Host();
        Vector3 player = Player.m_localPlayer.transform.position;
        // The expected reply is built from the same nearest-instance lookup the command makes,
        // taken before any sign exists, so camp, distance and remaining count agree with what the
        // command sees.
        Merchants.TryNearestInstance("Vendor_BlackForest", player, out Vector3 camp, out _, out int remaining);
        string output = host.Type("signpost Haldor");
        Assert.Contains($"signpost: Haldor nearest instance at ({camp.x:F0}, {camp.z:F0}), {Vector3.Distance(player, camp):F0} m away, placed=False, instances remaining={remaining}", output);
        Assert.Matches(@"signpost: placed '<color=#E3B341>Haldor</color>' pointing \d+ deg", output);
        ZDO board = Host.Pieces("sign").Single();
        Assert.True(board.GetBool("MerchantSignposts.manual"));
        // The pointing target must equal the camp exactly, because Vector3 equality compares the
        // floats exactly.
        Assert.Equal(camp, board.GetVec3("MerchantSignposts.pointingTarget", Vector3.zero));
        Assert.Single(Host.Pieces("wood_pole_log"));

        // With x and z given, the target takes the player's height as its y, as the next check
        // shows, so only the horizontal position comes from the command.
        Assert.Contains("signpost: placed '<color=#8CC63F>Bog Witch</color>'", host.Type("signpost Bog Witch 120 -40"));
        ZDO witch = Host.Pieces("sign").Single(b => b.GetString("MerchantSignposts.location") == "BogWitch_Camp");
        Assert.Equal(new Vector3(120f, player.y, -40f), witch.GetVec3("MerchantSignposts.target", Vector3.zero));
        // The pole depends on the merchant: wood_pole_log for Haldor, darkwood_pole for Bog Witch
        // and wood_pole2 for Hildir. Single also shows that each placed sign got exactly one pole.
        Assert.Single(Host.Pieces("darkwood_pole"));
        host.Type("signpost Hildir");
        Assert.Single(Host.Pieces("wood_pole2"));
    }

    [Fact]
    public void MistakesAreAnsweredAndNothingIsPlaced()
    {
        using var host = new Host();
        Assert.Contains("usage: signpost <merchant> [x z]", host.Type("signpost"));
        Assert.Contains("signpost: unknown merchant 'Nobody'", host.Type("signpost Nobody"));
        // Three numbers, non-numbers and a lone number each get the coordinate error, and the
        // final check shows that none of these commands placed a sign.
        Assert.Contains("signpost: cannot read coordinates '1 2 3'", host.Type("signpost Haldor 1 2 3"));
        Assert.Contains("signpost: cannot read coordinates 'x y'", host.Type("signpost Haldor x y"));
        Assert.Contains("signpost: cannot read coordinates '7'", host.Type("signpost Haldor 7"));
        Assert.Empty(Host.Pieces("sign"));
    }

    [Fact]
    public void ThePlanShowsTheSeedTheTallyAndTheNearestPointsThenTheResolvedOnes()
    {
        using var host = new Host();
        string plan = host.Type("signpost plan Hildir");
        // The seed in the header differs per world, so the pattern is built from WorldGenerator's
        // seed at run time.
        Assert.Matches(@"signpost: seed=" + WorldGenerator.instance.GetSeed() + @", Hildir: \d+ terrain-plan positions", plan);
        Assert.Matches(@"  candidates=\d+ rejected: biome=\d+ \((\w+=\d+(, )?)+\) water=\d+ \(submerged=\d+\) near-location=\d+ same-merchant=\d+ near-sign=\d+; accepted=\d+", plan);
        Assert.Equal(5, plan.Split('\n').Count(l => l.StartsWith("  terrain ")));
        // Before the player has gone anywhere, no point is resolved and every point still counts
        // as pending.
        Assert.Matches(@"  resolved=0, relocated=0, pending=\d+, omitted=0, retained-obstructed=0", plan);

        var point = SignpostPlan.Get().All.First(p => p.LocationPrefab == "Hildir_camp");
        // Standing at a Hildir point lets it resolve, so the second report lists that position on
        // a resolved line.
        host.Goto(point.Position);
        Assert.Contains($"  resolved {point.Position} -> ", host.Type("signpost plan Hildir"));
    }

    [Fact]
    public void SweepIsRequestedOnTheHostAndRefusedOnAClient()
    {
        using var host = new Host();
        string sweep = host.Type("signpost sweep");
        Assert.Contains("signpost: sweep requested", sweep);
        Assert.Contains("[MerchantSignposts] sweep Hildir_camp:", sweep);
        // Clearing m_isServer turns the same Host into a client. The refusal must then come with
        // no sweep log line at all.
        ZNet.instance.m_isServer = false;
        sweep = host.Type("signpost sweep");
        Assert.Contains("signpost: only the host can place signposts", sweep);
        Assert.DoesNotContain("[MerchantSignposts] sweep", sweep);
    }

    [Fact]
    public void TheLongestKnownMerchantNameIsTakenFirst()
    {
        // The table names Hildir_camp "Bog", which is a prefix of "Bog Witch". The first command
        // must still match Bog Witch and not read "Bog" followed by the argument "Witch 10 20".
        using var host = new Host("[Merchants]\nTable = Hildir_camp=Bog,BogWitch_Camp=Bog Witch\n");
        Assert.Contains("signpost: placed '<color=#8CC63F>Bog Witch</color>'", host.Type("signpost Bog Witch 10 20"));
        Assert.Contains("signpost: placed '<color=#E48BD2>Bog</color>'", host.Type("signpost Bog 10 20"));
    }

    [Fact]
    public void CoordinatesAreNoneOrTwoFiniteNumbers()
    {
        // An empty argument list is accepted because coordinates are optional. "NaN" is refused
        // even though it parses as a float, since both numbers must be finite.
        Assert.True(InvariantNumbers.TryCoordinates(new string[0], out float x, out float z));
        Assert.True(InvariantNumbers.TryCoordinates(new[] { "1200.5", "-300" }, out x, out z));
        Assert.Equal((1200.5f, -300f), (x, z));
        Assert.False(InvariantNumbers.TryCoordinates(new[] { "1" }, out _, out _));
        Assert.False(InvariantNumbers.TryCoordinates(new[] { "1", "2", "3" }, out _, out _));
        Assert.False(InvariantNumbers.TryCoordinates(new[] { "x", "2" }, out _, out _));
        Assert.False(InvariantNumbers.TryCoordinates(new[] { "NaN", "2" }, out _, out _));
    }
}
