// Stand-in for the game's console (Terminal), so that the plug-in runs here: commands registered
// through ConsoleCommand, typed lines split into words and handed to them, and the game's own
// commands, registered by InitTerminal.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleCommand
    {
        public readonly string Command;
        public readonly string Description;
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command; the flags (cheat, network, server, secret, …) do not matter here.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false,
            object optionsFetcher = null, bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool noPrefix = false)
        {
            Command = command;
            Description = description;
            m_action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public class ConsoleEventArgs
    {
        public readonly string[] Args;
        public readonly Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>Registers the game's own commands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("goto", "goto X Z: move there, on the ground", args =>
        {
            if (args.Length != 3 || !TryNumber(args[1], out float x) || !TryNumber(args[2], out float z)) { args.Context.AddString("usage: goto X Z"); return; }
            args.Context.AddString("moved to " + Game.MovePlayer(x, z));
        });
        new ConsoleCommand("write", "write TEXT: place a sign here with that text", args =>
        {
            if (args.Length < 2) { args.Context.AddString("usage: write TEXT"); return; }
            ZDO sign = Game.WriteSign(string.Join(" ", args.Args, 1, args.Length - 1));
            args.Context.AddString($"wrote sign {sign.m_uid} at {sign.GetPosition()}");
        });
        new ConsoleCommand("build", "build PREFAB: build that piece here, as a client", args =>
        {
            ZDO piece = args.Length == 2 ? Game.BuildAsClient(args[1]) : null;
            args.Context.AddString(piece == null ? "usage: build PREFAB (a piece's name)" : $"built {args[1]} {piece.m_uid} at {piece.GetPosition()}");
        });
        new ConsoleCommand("break", "break: break the nearest piece within a few metres", args =>
        {
            string broken = Game.BreakNearest();
            args.Context.AddString(broken == null ? "nothing to break here" : "broke " + broken);
        });
        new ConsoleCommand("wait", "wait SECONDS: let the game run", args =>
        {
            if (args.Length != 2 || !TryNumber(args[1], out float seconds) || seconds < 0f) { args.Context.AddString("usage: wait SECONDS"); return; }
            Game.Run(seconds);
            args.Context.AddString($"waited {seconds} s");
        });
        new ConsoleCommand("save", "save: save the world", args => { ZNet.instance.SaveWorld(); args.Context.AddString("world saved"); });
        new ConsoleCommand("restart", "restart: restart the server on the same world", args => { Game.Restart(); args.Context.AddString("server restarted"); });
        new ConsoleCommand("quit", "quit: end the session", args => Game.Quit());
    }

    private static bool TryNumber(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Prints to standard output. The game's Terminal instead adds the text to its on-screen
    /// console.
    /// </summary>
    public void AddString(string text) => Console.WriteLine(text);

    /// <summary>Hands a typed line to the command named by its first word.</summary>
    public void TryRunCommand(string line)
    {
        var args = new ConsoleEventArgs(line, this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.RunAction(args);
        else AddString("unknown command '" + args[0] + "'");
    }
}
