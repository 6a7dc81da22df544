/*
 * Checks that the plugin binds its settings, applies exactly its set of Harmony patches, and that
 * each patch reaches its handler. It also checks that disposing the host removes every patch and
 * the save subscription. The dependency check, run without loading, turns the plugin off when a
 * patch target is absent or a patch's parameters do not bind to the game's method.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace MerchantSignposts.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingBindsTheSettingsAndAppliesEveryPatchAndUnloadingRemovesThem()
    {
        // CommitDistance is written as 5000 but reads back as 1000, both in the bound setting and
        // in the rewritten config file.
        var host = new Host("[Commitment]\nEnabled = false\nCommitDistance = 5000\n[Signpost]\nPolePrefab = darkwood_pole\n");
        // try/finally is used instead of using so that the checks after Dispose can run once the
        // host is gone.
        try
        {
            Assert.Contains("[MerchantSignposts] MerchantSignposts 0.2.0 loaded", host.Output);
            Assert.DoesNotContain("off:", host.Output);
            Assert.Equal(1000f, MerchantSignpostsPlugin.CommitDistance.Value);
            Assert.Equal("darkwood_pole", MerchantSignpostsPlugin.PolePrefab.Value);
            string file = File.ReadAllText(Host.ConfigFile);
            Assert.Contains("## Per-merchant trail biomes", file);
            Assert.Contains("CommitDistance = 1000", file);
            var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).OrderBy(n => n).ToArray();
            // The names are sorted, so this exact list must change whenever a patch is added or
            // removed.
            Assert.Equal(new[] { "Terminal.InitTerminal", "ZDO.Deserialize", "ZDOMan.HandleDestroyedZDO", "ZDOMan.RPC_DestroyZDO", "ZoneSystem.RemoveUnplacedLocations", "ZoneSystem.SpawnZone" }, patched);
            Assert.True(Terminal.commands.ContainsKey("signpost"));

            // Each patch acts: a zone spawn requests a sweep; a piece a client builds reaches the
            // live obstacle index; a destroy reaches the recorder and the indexes; a discard
            // requests a sweep.
            var point = PlacementTests.Spoke()[0];
            Assert.Contains("sweep Vendor_BlackForest", host.Goto(point.Position));
            host.Type("build piece_workbench");
            // The sweep run 200 m away reports stations=1, which shows the workbench built by a
            // client reached the obstacle index.
            Assert.Contains("stations=1", host.Goto(point.Position + new UnityEngine.Vector3(200f, 0f, 0f)));
            ZDO board = Host.Boards().Single();
            int pieces = PieceIndex.Count;
            ZDOMan.instance.DestroyZDO(board);
            Assert.Equal(pieces - 1, PieceIndex.Count);
            Assert.Contains("destroyed signpost Haldor", host.Output);
            Game.Run(1f);
            // mark keeps only the output written after the discard, so an earlier sweep line
            // cannot satisfy the check.
            int mark = host.Output.Length;
            ZoneSystem.instance.RemoveUnplacedLocations(ZoneSystem.instance.m_locations[0]);
            Game.Run(1f);
            Assert.Contains("sweep Vendor_BlackForest", host.Output.Substring(mark));
        }
        finally { host.Dispose(); }
        // A null delegate field means the plugin's save handler was unsubscribed on Dispose.
        Assert.Null(typeof(ZNet).GetField(nameof(ZNet.WorldSaveStarted), BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(MerchantSignpostsPlugin.PluginGuid));
    }

    [Fact]
    public void APatchTargetTheGameLacksPutsThePluginOffWithOneLineAndNoPatch()
    {
        using var host = new Host(load: false);
        var harmony = new Harmony("test.off");
        var lines = new List<string>();
        var startup = new GameDependencies();
        // Given a target ZDOMan lacks, Start returns false, sets IsOff, logs a single line and
        // patches nothing.
        Assert.False(startup.Start(harmony, lines.Add, new[] { (typeof(ZDOMan), "NoSuchMethod") }));
        Assert.True(startup.IsOff);
        Assert.Equal("[MerchantSignposts] off: this game build lacks ZDOMan.NoSuchMethod", Assert.Single(lines));
        Assert.Empty(harmony.GetPatchedMethods());
    }

    private class Original
    {
        public static void Static(int count) { }
        public bool Instance(long sender, ref int index) => true;
    }

    /// <summary>
    /// Fits binds by name and by special name: __instance on an instance method, object for a long
    /// passed by value, __result of the bool return type, and __1 for the int index.
    /// </summary>
    private static void Fits(Original __instance, object sender, bool __result, int __1) { }
    private static void WrongType(string sender) { }
    private static void ByReference(ref long index, ref object __0) { }
    private static void ByReferenceExact(ref int index) { }
    private static void InstanceOnStatic(object __instance) { }
    private static void ResultOnVoid(object __result) { }

    private static List<string> Misses(string original, string patch)
    {
        var misses = new List<string>();
        GameDependencies.CheckBindings(typeof(Original).GetMethod(original), typeof(LoadTests).GetMethod(patch, BindingFlags.NonPublic | BindingFlags.Static), misses);
        return misses;
    }

    [Fact]
    public void PatchParametersBindByTheRuleTheCheckStates()
    {
        Assert.Empty(Misses("Instance", nameof(Fits)));
        Assert.Contains("Original.Instance:sender", Assert.Single(Misses("Instance", nameof(WrongType))));
        // A by-reference parameter needs the exact type: ref long for an int and ref object for
        // the long first argument are two misses, while ref int binds.
        Assert.Equal(2, Misses("Instance", nameof(ByReference)).Count);
        Assert.Empty(Misses("Instance", nameof(ByReferenceExact)));
        Assert.Contains(":__instance", Assert.Single(Misses("Static", nameof(InstanceOnStatic))));
        Assert.Contains(":__result", Assert.Single(Misses("Static", nameof(ResultOnVoid))));
    }
}
