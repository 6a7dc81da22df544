// The start: the host's part and no more. It starts the stand-in game as a listen server on a
// world, loads the plug-in through the stand-in loader, calls InitTerminal, runs frames, and hands
// each typed line to the game's console, running a second of game time after each.
using System;
using BepInEx.Bootstrap;
using MerchantSignposts;
using UnityEngine;

string world = "TestWorld", seed = "FhZHKQBUUB";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--world") world = args[i + 1];
    else if (args[i] == "--seed") seed = args[i + 1];
}

Game.Start(world, seed);
Chainloader.Load(typeof(MerchantSignpostsPlugin).Assembly);
Game.Console.InitTerminal();
Game.Run(1f);
string line;
while (Game.Running && Application.ExitCode == null && (line = Console.ReadLine()) != null)
{
    Game.Console.TryRunCommand(line);
    if (Game.Running) Game.Run(1f);
}
if (Game.Running) Game.Quit();
return Application.ExitCode ?? 0;
