/*
 * Runs the plan export at server start. Export sets the directory variable to "out" only while the
 * Host is built, and clears it in finally even if construction throws. On the admitted seed the
 * plan is written as JSON whose array counts match SignpostPlan, and the exit code is 0. On any
 * other seed the export is refused with exit code 1, and no directory is created.
 */
using System;
using System.IO;
using System.Text.Json;
using UnityEngine;
using Xunit;

namespace MerchantSignposts.Tests;

public class ExportTests
{
    private static Host Export(string seed)
    {
        Environment.SetEnvironmentVariable(PlanExport.DirectoryVariable, "out");
        try { return new Host(seed: seed); }
        finally { Environment.SetEnvironmentVariable(PlanExport.DirectoryVariable, null); }
    }

    [Fact]
    public void OnAnAdmittedWorldThePlanIsWrittenAsJsonAndTheServerQuitsWithZero()
    {
        using var host = Export("FhZHKQBUUB");
        Assert.Equal(0, Application.ExitCode);
        Assert.Contains("Signpost export complete: schema=1", host.Output);
        // The file name is the world's name followed by ".signposts.json".
        using var json = JsonDocument.Parse(File.ReadAllText("out/TestWorld.signposts.json"));
        JsonElement root = json.RootElement;
        var plan = SignpostPlan.Get();
        Assert.Equal(1, root.GetProperty("schemaVersion").GetInt32());
        Assert.Equal(plan.Instances.Count, root.GetProperty("instances").GetArrayLength());
        Assert.Equal(plan.All.Count, root.GetProperty("planned").GetArrayLength());
        Assert.Equal(plan.Rejections.Count, root.GetProperty("rejected").GetArrayLength());
        JsonElement raster = root.GetProperty("instances")[0].GetProperty("raster");
        int size = raster.GetProperty("size").GetInt32();
        // The raster is square, holding size × size heights given in decimetres.
        Assert.Equal(size * size, raster.GetProperty("heightDecimetres").GetArrayLength());
    }

    [Fact]
    public void OnAnyOtherWorldTheExportIsRefusedAndTheServerQuitsWithOne()
    {
        using var host = Export("Other");
        Assert.Equal(1, Application.ExitCode);
        Assert.Contains("Signpost export refused", host.Output);
        Assert.False(Directory.Exists("out"));
    }
}
