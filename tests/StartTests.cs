using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace WeldaVex.Tests
{
    [Collection("world")]
    public sealed class StartTests
    {
        public StartTests(World world) { }

        [Fact]
        public void ThePluginStartsAndRunsAMinuteWithoutFault()
        {
            // Awake bound the config to its file, wrote the phrase files and applied every patch class.
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));
            Assert.Contains("[1. Visits]", cfg);
            Assert.Contains("[7. Trust]", cfg);
            Assert.True(File.Exists(Path.Combine(Paths.ConfigPath, Plugin.Name, "hugin_titles.txt")));
            Assert.DoesNotContain(BepInEx.Logging.Logger.Lines, l => l.Contains("Patch ") && l.Contains(" failed"));

            // Game.Start registered the network calls: a command for another player goes to the server and
            // its answer comes back to this console.
            Assert.Contains(World.Console("raven diary @Nobody"), l => l.Contains("гравця Nobody немає на сервері"));

            int errors = Debug.Logged.Count(l => l.StartsWith("Exception") || l.StartsWith("Error"));
            Loop.Run(60f);
            Assert.Equal(errors, Debug.Logged.Count(l => l.StartsWith("Exception") || l.StartsWith("Error")));
            Assert.Contains(World.Console("raven help"), l => l.Contains("raven quick [hugin|munin]"));
        }
    }
}
