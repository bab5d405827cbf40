/*
 * Starts the plugin through the example session and checks what loading leaves behind. That covers
 * the config file with every entry bound, the runner object with its Replay and Visions
 * components, the forced anomaly in today's kinds, the mod menu entries and the load line in the
 * log. It also checks that a menu toggle writes through to the config file and that a menu value
 * is clamped.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Anomalies.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadsBindsEveryEntryAndRegistersTheMenu()
        {
            var s = Game.Start("[Testing]\nForceLoopRoom = true\n");
            var cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "zenlebex.lethalcompany.anomalies.cfg"));
            foreach (var key in new[] { "DayChance", "NotBeforeHour", "MaxLoopSeconds", "MaxLongSeconds", "ForceLoopRoom", "ForceLongWayBack",
                         "ForceDriftRoom", "ForceShyLights", "ScanHint", "DriftGravity", "ShyAngle", "Echo", "Phantoms", "FalseScrap", "PhantomSounds", "VerboseLog" })
                Assert.Contains(key + " = ", cfg);
            Assert.Contains("ForceLoopRoom = true", cfg);
            // Single fails unless exactly one Blink runner exists after loading.
            var runner = Object.FindObjectsOfType<Blink>().Single().gameObject;
            Assert.NotNull(runner.GetComponent<Replay>());
            Assert.NotNull(runner.GetComponent<Visions>());
            Assert.Contains(Kind.LoopRoom, Day.Today);
            Assert.NotNull(LoopRoom.Instance);
            Assert.Contains(ModMenu.MenuApi.Entries, e => e.Label == "Force Loop Room");
            Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("Anomalies 0.1.0 loaded."));
        }

        [Fact]
        public void LoadsWithoutModMenu()
        {
            // The log list is static and outlives a session, so earlier lines are cleared before
            // this load.
            ManualLogSource.Lines.Clear();
            Game.Start(modMenu: false);
            // Without the mod menu no entry is registered, yet loading still finishes and logs.
            Assert.Empty(ModMenu.MenuApi.Entries);
            Assert.Contains(ManualLogSource.Lines, l => l.EndsWith("Anomalies 0.1.0 loaded."));
        }

        [Fact]
        public void MenuToggleWritesItsEntryAndAnswers()
        {
            var s = Game.Start();
            Assert.Equal("force shy lights on", s.Run("menu Force Shy Lights"));
            Assert.True(Plugin.ForceShyLights.Value);
            Assert.Contains("ForceShyLights = true", File.ReadAllText(Path.Combine(Paths.ConfigPath, "zenlebex.lethalcompany.anomalies.cfg")));
            // Asking for 5 gives back 1, so 1 is the upper bound of the drift gravity setting.
            Assert.Equal("Drift Room gravity = 1", s.Run("menu Drift Room gravity 5"));   // held to its range
        }
    }
}
