/*
 * Checks start-up: a fresh Host logs the load banner, then answers the sweep and plan console
 * commands with their expected lines.
 */
using Xunit;

namespace MerchantSignposts.Tests;

public class StartTests
{
    [Fact]
    public void LoadsSweepsAndAnswersACommand()
    {
        using var host = new Host();
        Assert.Contains("[MerchantSignposts] MerchantSignposts 0.2.0 loaded", host.Output);
        string sweep = host.Type("signpost sweep");
        Assert.Contains("signpost: sweep requested", sweep);
        Assert.Contains("[MerchantSignposts] sweep Vendor_BlackForest:", sweep);
        string plan = host.Type("signpost plan Haldor");
        // The seed and the count vary, so only the shape of the line is matched.
        Assert.Matches(@"signpost: seed=-?\d+, Haldor: \d+ terrain-plan positions", plan);
        Assert.Contains("  resolved=", plan);
    }
}
