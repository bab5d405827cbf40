/*
 * Drives each insanity vision through the example session. Start turns on only the named vision,
 * logs verbosely, clears the log and fills the player's insanity through the menu. The tests then
 * walk, turn and wait while checking the runner's vision object, the log lines and
 * AudioSource.Played. Phantom sounds, false scrap, phantoms and the echo are each checked for how
 * they start and end, and the echo is also checked against the recorded replay tape.
 */
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace Anomalies.Tests
{
    // Each vision walked as a player would: insanity filled from the menu, the other kinds off.
    public class VisionTests
    {
        static Example.Session Start(string only, string extra = "")
        {
            // For example, Sw("Echo") gives "Echo = true" when only is Echo and "Echo = false"
            // otherwise; a name that matches no key, such as "none", turns all four off.
            string Sw(string k) => $"{k} = {(k == only).ToString().ToLowerInvariant()}\n";
            var s = Game.Start("[General]\nDayChance = 0\n[Visions]\n" + Sw("Echo") + Sw("Phantoms") + Sw("FalseScrap") + Sw("PhantomSounds")
                               + "[Testing]\nVerboseLog = true\n" + extra);
            // The log is cleared after the session starts, so Logged sees only lines from the menu
            // fill onward.
            ManualLogSource.Lines.Clear();
            Assert.Equal("filled their insanity", s.Run("menu Insanity to full (you)"));
            return s;
        }

        static Visions Runner => Object.FindObjectsOfType<Visions>().Single();
        static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));
        static bool PlayedClip(string name) => AudioSource.Played.Any(p => p.clip.name.StartsWith(name));

        [Theory]
        [InlineData("steps"), InlineData("behind"), InlineData("door"), InlineData("walkie")]
        public void PhantomSoundsPlay(string which)
        {
            // Only is static, so the finally block resets it to keep later tests from inheriting
            // the chosen sound.
            PhantomSounds.Only = which;
            try
            {
                var s = Start("PhantomSounds");
                if (which == "door") s.Run("turn 180");   // the next room out of sight behind you
                if (which == "walkie")
                {
                    s.Run("walk 4 2");
                    Assert.Equal("picked up Walkie-talkie", s.Run("use"));
                    s.Me.currentlyHeldObjectServer.isBeingUsed = true;
                }
                s.Run("wait 6");
                Assert.True(Logged("phantom sounds starts"));
                if (which == "steps")
                {
                    Assert.False(PlayedClip("step"));       // armed: they come at your next stop
                    s.Run("walk 0 -4");
                }
                s.Run("wait 3");
                // Clip names are matched by prefix: door expects "steel door", walkie expects
                // "walkie off", and steps and behind both expect a "step" clip.
                Assert.True(PlayedClip(which == "door" ? "steel door" : which == "walkie" ? "walkie off" : "step"));
            }
            finally { PhantomSounds.Only = null; }
        }

        [Fact]
        public void FalseScrapCrumblesWhenGrabbedAndGoesWhenLeft()
        {
            var s = Start("FalseScrap");
            s.Run("turn 180");
            s.Run("wait 6");
            var fs = Runner.FalseScrap;
            Assert.NotNull(fs);
            Assert.Equal($"Value: ${fs.Value}", fs.Node.subText);
            // The value lies between 20 and 120 inclusive and shows in the scan node as "Value: $"
            // followed by the number.
            Assert.InRange(fs.Value, 20, 120);
            // The grab box is measured from the bottle's model (0.2 by 0.3 by 0.2 m), not the 0.3 m cube.
            Assert.Equal(0.25f, fs.Trigger.GetComponent<BoxCollider>().size.x, 3);
            s.WalkTo(fs.Trigger.transform.position);
            Assert.StartsWith("used Grab", s.Run("use"));
            s.Run("wait 0.1");
            Assert.True(Logged("false scrap ends: grabbed"));
            Assert.Contains(AudioSource.Played, p => p.clip.name == "Anomalies whisper");

            s = Start("FalseScrap");
            s.Run("turn 180");
            s.Run("wait 6");
            Assert.NotNull(Runner.FalseScrap);
            // Moving the player 45 along z from where the scrap lies ends it as left.
            s.Me.TeleportPlayer(Runner.FalseScrap.At + new Vector3(0, 0, 45));
            s.Run("wait 0.1");
            Assert.True(Logged("false scrap ends: left"));
        }

        [Fact]
        public void PhantomEndsCloseOrLit()
        {
            var s = Start("Phantoms");
            s.Run("walk 10 0");
            s.Run("wait 5");
            var ph = Runner.Phantom;
            Assert.NotNull(ph);
            Assert.Contains(ph.Type.enemyName, Phantom.Vetted);
            // Only the horizontal distance counts, because the chest point is brought to the
            // player's height; it must lie between 10 and 25.5.
            Assert.InRange(Vector3.Distance(s.Me.transform.position, new Vector3(ph.Chest.x, s.Me.transform.position.y, ph.Chest.z)), 10f, 25.5f);
            var aside = Vector3.Cross(Vector3.up, ph.Chest - s.Me.transform.position).normalized * 3f;   // not looking straight at it
            // For example, with chest z 4 and aside z 3 the sums are 7 and 1, so aside flips and
            // the target lies at z 1.
            if (Mathf.Abs(ph.Chest.z + aside.z) > Mathf.Abs(ph.Chest.z - aside.z)) aside = -aside;   // stay on the floor
            s.WalkTo(new Vector3(ph.Chest.x, -200, ph.Chest.z) + aside);
            Assert.True(Logged("phantom ends: close"));

            s = Start("Phantoms");
            s.Run("walk 10 0");
            s.Run("wait 5");
            ph = Runner.Phantom;
            var cam = s.Me.gameplayCamera.transform;
            cam.rotation = Quaternion.LookRotation(ph.Chest - cam.position, Vector3.up);
            // Looking straight at the chest for 0.6 s ends the phantom as lit.
            s.Run("wait 0.6");
            Assert.True(Logged("phantom ends: lit"));
        }

        [Fact]
        public void EchoWalksTheCrewmatesPathLater()
        {
            var s = Start("Echo");
            // The crewmate walks back and forth up to 40 times until an echo appears.
            for (int i = 0; i < 40 && Runner.Echo == null; i++) { s.Run("crew 6 0"); s.Run("crew -6 0"); }
            var echo = Runner.Echo;
            Assert.NotNull(echo);
            Assert.InRange(echo.Lag, 20f, 40f);
            Assert.False(echo.ShadowOnly);
            AudioSource.Played.Clear();
            s.Run("crew 6 0");
            var tape = Replay.Of(s.Crew);
            // Span finds the two tape samples around the time Lag seconds ago and the fraction
            // between them, and RootPos at those samples must lie within 0.01 of the echo's root.
            Assert.True(tape.Span(Time.time - echo.Lag, out var i0, out var i1, out var f));
            Assert.True(Vector3.Distance(tape.RootPos(i0, i1, f), echo.Root.position) < 0.01f);
            Assert.Contains(AudioSource.Played, p => p.source.transform.IsChildOf(echo.transform) && p.clip.name.StartsWith("step"));
        }

        [Fact]
        public void EchoIsAShadowInShyLightsAndYourselfInTheLoop()
        {
            var s = Start("Echo", "ForceShyLights = true\n");
            var shy = ShyLights.Instance;
            s.Me.TeleportPlayer(new Vector3(shy.RealBounds.center.x, -200, shy.RealBounds.center.z));
            for (int i = 0; i < 40 && Runner.Echo == null; i++) { s.Run("crew 0 2"); s.Run("crew 0 -2"); }
            Assert.True(Runner.Echo.ShadowOnly);

            s = Start("Echo", "ForceLoopRoom = true\n");
            var loop = LoopRoom.Instance;
            s.Run("walk 12 0");
            s.Run("walk 0 8");
            s.Run("wait 1");
            s.Run("walk 0 -6");
            s.Run("walk 0 6");
            // Two door crossings make two laps, so the echo's lag must equal the length of the
            // last lap, LapStarts[2] minus LapStarts[1].
            Assert.Equal(2, loop.Laps);
            s.Run("wait 0.5");
            for (int i = 0; i < 12 && Runner.Echo == null && loop.State == LoopRoom.Phase.InPocket; i++) s.Run("wait 0.5");
            var echo = Runner.Echo;
            Assert.NotNull(echo);
            Assert.Equal(loop.LapStarts[2] - loop.LapStarts[1], echo.Lag, 3);
            // where you stood a lap ago, taken to its match in the other copy
            var then = Replay.Of(s.Me);
            Assert.True(then.Span(Time.time - echo.Lag, out var i0, out var i1, out var f));
            var was = then.RootPos(i0, i1, f);
            // The point is carried into the other copy: from A2 into A1 on the positive side,
            // otherwise from A1 into A2.
            var match = loop.PocketSide(was) > 0 ? loop.ToA1(loop.FromA2(was)) : loop.ToA2(loop.FromA1(was));
            Assert.True(Vector3.Distance(match, echo.Root.position) < 0.01f);
            // The echo must stand in the copy opposite the spot it mirrors.
            Assert.NotEqual(loop.PocketSide(was), loop.PocketSide(echo.Root.position));
        }

        [Fact]
        public void BelowItsThresholdOrSwitchedOffNothingStarts()
        {
            var s = Start("PhantomSounds");
            // At 30% of the maximum insanity, nothing may start within 12 s.
            s.Me.insanityLevel = 0.3f * s.Me.maxInsanityLevel;
            s.Run("wait 12");
            Assert.False(Logged("starts"));
            // "none" matches no key, so every vision is switched off.
            s = Start("none");
            s.Run("wait 12");
            Assert.False(Logged("starts"));
        }
    }
}
