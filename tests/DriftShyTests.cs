/*
 * Plays the drift room, the shy lights and the day draw through an example session, each game
 * started with DayChance 0 so that only the kind forced in its Testing section runs. The drift
 * test times a jump outside and then inside the room, then floats the item nearest the room's
 * floor centre and checks that picking it up takes it out of the Floating table. The lamp test
 * aims the camera at a lamp and then away. The hint test enters the room twice, and the draw test
 * samples many seeds.
 */
using System.Linq;
using Anomalies.Example;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Xunit;

namespace Anomalies.Tests
{
    public class DriftShyTests
    {
        /// <summary>
        /// The draw test shows that Draw(seed, 0f) gives nothing, so with DayChance 0 Today holds
        /// only the forced kind, as the first test asserts.
        /// </summary>
        const string Only = "[General]\nDayChance = 0\n";

        /// <summary>
        /// The point under the centre of the bounds: x and z come from the centre, y from the
        /// bottom face.
        /// </summary>
        static Vector3 Floor(Bounds b) => new Vector3(b.center.x, b.min.y, b.center.z);

        [Fact]
        public void DriftRoomSlowsTheFallAndFloatsItsScrap()
        {
            var s = Game.Start(Only + "[Testing]\nForceDriftRoom = true\n");
            var room = DriftRoom.Instance;
            Assert.Equal(new[] { Kind.DriftRoom }, Day.Today);
            float outside = s.Jump();
            s.Me.TeleportPlayer(Floor(room.RealBounds) + new Vector3(1.5f, 0, 0));
            s.Run("wait 0.2");
            float inside = s.Jump();
            // Jump gives the airtime in seconds, and the slower fall must stretch it past 1.4
            // times; for example, 0.5 s outside needs more than 0.7 s inside.
            Assert.True(inside > outside * 1.4f, $"{inside} s in the room, {outside} s outside");

            var spot = Floor(room.RealBounds);
            var item = Object.FindObjectsOfType<GrabbableObject>().Where(g => !(g is WalkieTalkie))
                .OrderBy(g => Vector3.Distance(g.transform.position, spot)).First();   // the room's own, if it has one
            // The transform and targetFloorPosition both go to the floor point, so the 4 s wait
            // starts from rest on the room's floor.
            item.transform.position = item.targetFloorPosition = spot;
            s.Run("wait 4");
            Assert.True(room.Floating.ContainsKey(item));
            Assert.True(item.transform.position.y > spot.y + 0.3f);
            s.Me.TeleportPlayer(spot + new Vector3(0.5f, 0, 0));
            Assert.Equal("picked up Bottle", s.Run("use"));
            Assert.Same(item, s.Me.currentlyHeldObjectServer);
            s.Run("wait 0.1");
            // Once the item is held, it must leave the Floating table within 0.1 s.
            Assert.False(room.Floating.ContainsKey(item));
        }

        [Fact]
        public void ShyLampDimsWhileWatched()
        {
            var s = Game.Start(Only + "[Testing]\nForceShyLights = true\n");
            var shy = ShyLights.Instance;
            var lamp = shy.Lamps[0];
            var hd = lamp.Root.GetComponentInChildren<HDAdditionalLightData>();
            s.Me.TeleportPlayer(Floor(shy.RealBounds) + new Vector3(0, 0, -2.5f));
            var cam = s.Me.gameplayCamera.transform;
            cam.rotation = Quaternion.LookRotation(lamp.Pos - cam.position, Vector3.up);
            s.Run("wait 0.5");
            // While the lamp is watched, its light dimmer and the emissive colour of its glow both
            // read zero; turned away, they come back to 1 and to the glow's stored colour.
            Assert.Equal(0f, hd.lightDimmer);
            var glow = lamp.Glow[0];
            Assert.Equal(0f, glow.rend.ShownColor(glow.slot, Shader.PropertyToID("_EmissiveColor")).maxColorComponent);
            s.Run("turn 180");
            s.Run("wait 0.5");
            Assert.Equal(1f, hd.lightDimmer);
            Assert.Equal(glow.color, glow.rend.ShownColor(glow.slot, Shader.PropertyToID("_EmissiveColor")));
        }

        [Fact]
        public void ScanHintMarksTheRoomOnce()
        {
            var s = Game.Start(Only + "[General]\nScanHint = true\n[Testing]\nForceDriftRoom = true\n");
            var room = DriftRoom.Instance;
            Assert.False(Hint.Has(room.Real));
            s.Me.TeleportPlayer(Floor(room.RealBounds));
            s.Run("wait 0.5");
            // At y -200 the player stands outside the room, so the second visit is a fresh entry.
            s.Me.TeleportPlayer(new Vector3(0, -200, 0));
            s.Run("wait 0.5");
            s.Me.TeleportPlayer(Floor(room.RealBounds));
            s.Run("wait 0.5");
            var nodes = room.Real.GetComponentsInChildren<ScanNodeProperties>();
            // After two entries there must still be exactly one scan node, and it must carry the
            // hint text.
            Assert.Equal(Hint.Text, Assert.Single(nodes).headerText);
        }

        [Fact]
        public void DrawYieldsEveryKind()
        {
            // Across 300 seeds at full chance all four kinds must appear, each draw holds one or
            // two kinds, and chance 0 gives none.
            var seen = Enumerable.Range(0, 300).SelectMany(seed => Day.Draw(seed, 1f)).Distinct();
            Assert.Equal(new[] { Kind.LoopRoom, Kind.LongWayBack, Kind.DriftRoom, Kind.ShyLights }, seen.OrderBy(k => k));
            Assert.All(Enumerable.Range(0, 50), seed => Assert.InRange(Day.Draw(seed, 1f).Count, 1, 2));
            Assert.All(Enumerable.Range(0, 50), seed => Assert.Empty(Day.Draw(seed, 0f)));
        }
    }
}
