using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    /// <summary>
    /// The stand-in world with the plug-in started as the loader starts it: loaded first, then the world
    /// boots, the game starts and the local player spawns. Harmony patches and the plug-in's statics are
    /// process-wide, so every test shares this one world.
    /// </summary>
    public sealed class World
    {
        public World()
        {
            Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "weldavex-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            Host.Boot();
            Host.StartGame();
            Player = Host.SpawnPlayer("Tester");
            Loop.Run(1f);
        }

        public Player Player { get; }

        /// <summary>Centre and corner messages shown since the given count.</summary>
        public static string[] MessagesSince(int count)
        {
            return MessageHud.Shown.Skip(count).Select(m => m.m_text).ToArray();
        }

        /// <summary>Runs a console command and returns the lines it printed.</summary>
        public static string[] Console(string command)
        {
            int before = global::Console.instance.m_chatBuffer.Count;
            global::Console.instance.TryRunCommand(command);
            return global::Console.instance.m_chatBuffer.Skip(before).ToArray();
        }
    }

    [CollectionDefinition("world")]
    public sealed class WorldCollection : ICollectionFixture<World> { }
}
