/*
 * Checks the plug-in when two other mods are absent, when it starts over old settings, and across
 * world loads. Two tests seat a Hugin on the hero and confirm it stays on its own shoulder and in
 * the bag, with nothing logged about those mods. The settings test starts separate copies of the
 * engine, game, loader and plug-in in their own load context against a temporary BepInEx root,
 * leaving the shared world alone, then reads the files left behind. The last two tests drive the
 * game loop to check the per-world reset and the slow-frame log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("world")]
    public sealed class CompatTests : IDisposable
    {
        private readonly World _world;

        public CompatTests(World world)
        {
            _world = world;
        }

        public void Dispose()
        {
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (Plugin.Instance.WindowOpen) World.Tap(KeyCode.Insert);
            _world.Clear();
        }

        private static string[] LogSince(int count)
        {
            return BepInEx.Logging.Logger.Lines.Skip(count).ToArray();
        }

        [Fact]
        public void WithoutPathOfValheimanTheRavensKeepToTheirOwnShoulders()
        {
            int log = BepInEx.Logging.Logger.Lines.Count;
            ItemDrop.ItemData hugin = _world.Seat(false, 1, 10f);
            // Saved and loaded again, the character's raven sits down once more on its shoulder, with no second-belt mark.
            var pkg = new ZPackage();
            _world.Player.Save(pkg);
            _world.Player.Load(new ZPackage(pkg.GetArray()));
            Loop.Run(2f);
            Assert.Same(hugin, RavenSeat.On(_world.Player, false));
            Assert.False(hugin.m_customData.ContainsKey("RavenWatch_worn"));
            Assert.DoesNotContain(LogSince(log), l => l.Contains("Second belt") || l.Contains("Path of Valheiman"));
        }

        [Fact]
        public void WithoutTalmeVikNoShoulderCellsAppearAndTheSeatedRavenStaysInTheBag()
        {
            int log = BepInEx.Logging.Logger.Lines.Count;
            ItemDrop.ItemData hugin = _world.Seat(false, 1, 10f);
            InventoryGui.instance.Show(null);
            Loop.Run(1f);
            // With the inventory open for a second, no ShoulderCell exists. The seated Hugin is
            // still an equipped bag item, and nothing is shelved.
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<ShoulderCell>());
            Assert.Contains(hugin, _world.Player.GetInventory().GetAllItems());
            Assert.True(hugin.m_equipped);
            Assert.Empty(RavenSeat.Shelved(_world.Player));
            Assert.DoesNotContain(LogSince(log), l => l.Contains("TalmeVik") || l.Contains("Shoulder cells"));
        }

        // A new start of the game with its own copies of the engine, game, loader and plug-in; the shared world is left alone.
        private sealed class NewProcess : AssemblyLoadContext
        {
            private static readonly string[] Own = { "UnityEngine", "Game", "BepInEx", "WeldaVex" };
            private readonly string _dir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

            protected override Assembly Load(AssemblyName name)
            {
                // Only these four assemblies are loaded fresh from the test output folder.
                // Returning null leaves every other assembly, such as xUnit, to the default
                // context.
                return Own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(_dir, name.Name + ".dll")) : null;
            }

            internal static void Start(string root)
            {
                var ctx = new NewProcess();
                Assembly loader = ctx.LoadFromAssemblyName(new AssemblyName("BepInEx"));
                // The new loader's types are reached by reflection, because they are not the ones
                // this test was compiled against. The root is set before LoadPlugins so the
                // plug-in reads and writes its config under the temporary folder.
                loader.GetType("BepInEx.Paths").GetProperty("BepInExRootPath").SetValue(null, root);
                loader.GetType("BepInEx.Bootstrap.Chainloader").GetMethod("LoadPlugins")
                    .Invoke(null, new object[] { ctx.LoadFromAssemblyName(new AssemblyName("WeldaVex")) });
            }
        }

        [Fact]
        public void OldSettingsAreMovedToTheNewNamesWhenThePluginStarts()
        {
            string root = Path.Combine(Path.GetTempPath(), "weldavex-migrate-" + Guid.NewGuid().ToString("N"), "BepInEx");
            string config = Path.Combine(root, "config");
            Directory.CreateDirectory(Path.Combine(config, "WeldaVex"));
            // These are settings under the old file name. After the start, 2 days is kept, 10
            // minutes becomes 5, and a scream cost of 70 becomes 60. The Experimental section is
            // dropped, and the old folder's title list moves to the folder named Plugin.Name.
            File.WriteAllText(Path.Combine(config, "valsarel.weldavex.cfg"),
                "[1. Visits]\nLeaves after minutes = 10\nMin days between visits = 2\n\n" +
                "[4. Experimental]\nShared ravens = true\n\n[5. Raven items]\nMunin scream cost = 70\n");
            File.WriteAllText(Path.Combine(config, "WeldaVex", "hugin_titles.txt"), "Мій власний заголовок\n");

            NewProcess.Start(root);

            string cfg = File.ReadAllText(Path.Combine(config, Plugin.Guid + ".cfg"));
            Assert.Contains("Min days between visits = 2\n", cfg);
            Assert.Contains("Leaves after minutes = 5\n", cfg);
            Assert.Contains("Munin scream cost = 60\n", cfg);
            Assert.DoesNotContain("[4. Experimental]", cfg);
            Assert.False(Directory.Exists(Path.Combine(config, "WeldaVex")));
            Assert.Contains("Мій власний заголовок", File.ReadAllLines(Path.Combine(config, Plugin.Name, "hugin_titles.txt")));
        }

        [Fact]
        public void EveryWorldLoadStartsTheSessionAfresh()
        {
            World.Tap(KeyCode.Insert);
            // Two 10 m moves, each followed by 5.1 s, leave the diary with something recorded and
            // the window still open before the reset.
            foreach (Vector3 step in new[] { Vector3.forward * 10f, Vector3.forward * -10f })
            {
                _world.Player.transform.position += step;
                Loop.Run(5.1f);
            }
            Assert.Contains("Надіслати ворона", GUI.Drawn);
            Assert.DoesNotContain(World.Console("raven diary"), l => l.StartsWith("Щоденник: 0 замірів"));
            // The engine sends Start to the game again when the next world is loaded.
            typeof(Game).GetMethod("Start", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Game.instance, null);
            Loop.Frame();
            Assert.DoesNotContain("Надіслати ворона", GUI.Drawn);
            Assert.Contains(World.Console("raven diary"), l => l.StartsWith("Щоденник: 0 замірів"));
        }

        [Fact]
        public void ALongGameFrameIsLogged()
        {
            // The first twenty seconds of a game are not watched.
            Loop.Run(Mathf.Max(0f, 21f - Time.realtimeSinceStartup));
            int log = BepInEx.Logging.Logger.Lines.Count;
            // A single 0.3 s frame must be logged as 300 ms.
            Loop.Frame(0.3f);
            Assert.Contains(LogSince(log), l => l.Contains("Slow: game frame 300 ms"));
        }
    }
}
