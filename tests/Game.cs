/*
 * Builds each test's session: Start writes the config text into the BepInEx/config file, named by
 * Session.Guid, in a fresh temp folder before the Session is made, and WalkTo walks the player by
 * the horizontal offset to a target.
 */
using System.IO;
using Anomalies.Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Anomalies.Tests
{
    // Starts the example host's setup in a fresh working folder, with these config lines.
    static class Game
    {
        internal static Session Start(string cfg = "", int seed = 1, bool modMenu = true, string shape = null)
        {
            var dir = Directory.CreateTempSubdirectory("anomalies").FullName;
            var config = Path.Combine(dir, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, Session.Guid + ".cfg"), cfg);
            Day.TestShape = shape;
            return new Session(dir, seed, modMenu);
        }

        internal static void WalkTo(this Session s, Vector3 to)
        {
            var d = to - s.Me.transform.position;
            s.Walk(s.Me, d.x, d.z);
        }
    }
}
