// The start: does the host's part and no more. It loads the plug-in through the loader stand-in, builds the
// stand-in world (the local game is the server), starts the game, spawns the local player and runs frames;
// then each line typed on standard input goes to the game's console, and what the game shows (log lines,
// centre and corner messages, console output) is printed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;

internal static class Program
{
    private static int _messages, _console;

    private static void Main(string[] args)
    {
        // The loader runs before the world wakes, as in the game. With --mods the stand-ins of Path of Valheiman
        // and TalmeVik UI are installed beside the plug-in, and the loader takes them first.
        if (Array.IndexOf(args, "--mods") >= 0)
            foreach (string mod in new[] { "PathOfValheiman", "TalmeVikUI" })
                Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, mod + ".dll")));
        Chainloader.LoadPlugins(typeof(WeldaVex.Plugin).Assembly);
        Out("booting the stand-in world");
        Host.Boot();
        Host.StartGame();
        Player player = Host.SpawnPlayer("Tester");
        Out("player " + player.GetPlayerName() + " spawned; config in " + BepInEx.Paths.ConfigPath);
        Loop.Run(5f);
        Show();
        Out("type a console command (e.g. raven help); an empty input ends");

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            if (line.Trim().Length == 0) continue;
            Out("> " + line);
            global::Console.instance.TryRunCommand(line);
            Loop.Run(1f);
            Show();
        }
    }

    // Prints what the game has shown since the last call.
    private static void Show()
    {
        List<MessageHud.ShownMessage> shown = MessageHud.Shown;
        for (; _messages < shown.Count; _messages++) Out("[" + shown[_messages].m_type + "] " + shown[_messages].m_text);
        List<string> lines = global::Console.instance.m_chatBuffer;
        for (; _console < lines.Count; _console++) Out("[console] " + lines[_console]);
    }

    private static void Out(string text) { System.Console.WriteLine(text); }
}
