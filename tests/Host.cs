using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using MerchantSignposts;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MerchantSignposts.Tests;

/// <summary>The start, in-process: the stand-in game on a world of its own, in a working folder
/// of its own, with the plug-in loaded through the loader; what is printed is captured.</summary>
internal sealed class Host : IDisposable
{
    internal const string ConfigFile = "BepInEx/config/com.valheim.merchantsignposts.cfg";
    private readonly StringWriter _output = new StringWriter();
    private readonly TextWriter _console = Console.Out;
    private readonly string _home = Directory.GetCurrentDirectory();
    private readonly string _folder = Directory.CreateTempSubdirectory("signposts").FullName;

    internal Host(string settings = null, string admins = null, string seed = "FhZHKQBUUB", bool load = true)
    {
        Directory.SetCurrentDirectory(_folder);
        if (settings != null) { Directory.CreateDirectory("BepInEx/config"); File.WriteAllText(ConfigFile, settings); }
        if (admins != null) File.WriteAllText("adminlist.txt", admins);
        Console.SetOut(_output);
        Game.Start("TestWorld", seed);
        if (!load) return;
        Chainloader.Load(typeof(MerchantSignpostsPlugin).Assembly);
        Game.Console.InitTerminal();
        Game.Run(1f);
    }

    /// <summary>Everything printed so far.</summary>
    internal string Output => _output.ToString();

    /// <summary>Types a line into the console, lets a second of game time run, and returns what was printed meanwhile.</summary>
    internal string Type(string line)
    {
        int mark = _output.GetStringBuilder().Length;
        Game.Console.TryRunCommand(line);
        if (Game.Running) Game.Run(1f);
        return _output.ToString().Substring(mark);
    }

    /// <summary>Moves the local player there; the zones around it spawn.</summary>
    internal string Goto(Vector3 point) =>
        Type(string.Format(CultureInfo.InvariantCulture, "goto {0} {1}", point.x, point.z));

    /// <summary>Every object of the prefab in the world.</summary>
    internal static List<ZDO> Pieces(string prefab)
    {
        var pieces = new List<ZDO>();
        ZdoSweep.Collect(prefab, pieces);
        return pieces;
    }

    /// <summary>The plug-in's boards (signs that carry a merchant location).</summary>
    internal static List<ZDO> Boards() => Pieces("sign").FindAll(zdo => zdo.GetString("MerchantSignposts.location").Length > 0);

    public void Dispose()
    {
        if (Game.Running) Game.Quit();
        Console.SetOut(_console);
        Directory.SetCurrentDirectory(_home);
        Directory.Delete(_folder, true);
    }
}
