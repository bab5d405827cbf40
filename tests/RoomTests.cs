/*
 * Walks the player through the loop room and the long way back, both in the straight hall and in
 * the corner layout that turns it into a ring. Each test forces only its anomaly, moves the player
 * by walk commands from the start spot, and checks each pocket's phase, counters and where the
 * player ends up.
 */
using UnityEngine;
using Xunit;

namespace Anomalies.Tests
{
    public class RoomTests
    {
        [Fact]
        public void LoopRoomTakesYouRoundItsLapsAndBack()
        {
            var s = Game.Start("[Testing]\nForceLoopRoom = true\n");
            var loop = LoopRoom.Instance;
            s.Run("walk 12 0");
            s.Run("walk 0 8");                      // into the dead end, facing away from its door
            s.Run("wait 1");
            Assert.Equal(LoopRoom.Phase.InPocket, loop.State);
            Assert.True(loop.PocketSide(s.Me.transform.position) < 0);
            // The walks stop once the state leaves InPocket, so the loop ends early if the release
            // comes before LapTarget crossings.
            for (int i = 0; i < loop.LapTarget && loop.State == LoopRoom.Phase.InPocket; i++)
                s.Run(i % 2 == 0 ? "walk 0 -6" : "walk 0 6");   // each crossing of the door is a lap
            s.Run("wait 1");
            Assert.Equal(loop.LapTarget, loop.Laps);
            Assert.Equal(LoopRoom.Phase.Cooldown, loop.State);
            // The player is released at floor height -200, to two decimal places.
            Assert.Equal(-200f, s.Me.transform.position.y, 2);
            Assert.Equal("laps", loop.ReleaseReason);
        }

        [Fact]
        public void LongWayBackRunsLongOnTheWayBack()
        {
            var s = Game.Start("[Testing]\nForceLongWayBack = true\n");
            var lwb = LongWayBack.Instance;
            Assert.False(lwb.Ring);
            s.Run("walk 28 0");
            // The door sits 28 along x from the start, and the use command reports the trigger it
            // hit.
            Assert.Equal("used DoorTrigger of SteelDoor(Clone)", s.Run("use"));   // open the door at its end
            s.Run("walk 4 0");
            s.Run("walk -6 0");                     // the way back
            Assert.Equal(LongWayBack.Phase.InPocket, lwb.State);
            Assert.True(lwb.InPocket(s.Me.transform.position));
            // Walking 30 back along the pocket reaches its far end, where a blink swaps the player
            // into the real hall.
            s.Run("walk -30 0");
            Assert.Equal(LongWayBack.Phase.Cooldown, lwb.State);
            Assert.True(lwb.InReal(s.Me.transform.position));
            Assert.StartsWith("exit (blink, far end)", lwb.LastSwap);
        }

        [Fact]
        public void CornerHallBecomesARing()
        {
            var s = Game.Start("[Testing]\nForceLongWayBack = true\n", shape: "corner");
            var lwb = LongWayBack.Instance;
            Assert.True(lwb.Ring);
            s.Run("walk 42 0");                     // in through the hall's west end
            s.Run("walk 0 5");                      // out into the room north of it
            s.Run("walk 0 -3.8");                   // and back in
            Assert.Equal(LongWayBack.Phase.InPocket, lwb.State);
            int c = 0;
            // c steps 0, 3, 2, 1 by adding 3 mod 4, one copy per pass; each pass walks to that
            // copy's bend and then 0.3 past its PE end along the bend-to-PE direction.
            for (int n = 0; n < lwb.Copies; n++, c = (c + 3) % 4)
            {
                s.WalkTo(lwb.ToCopy(lwb.Bend, c));
                s.WalkTo(lwb.ToCopy(lwb.PE, c) + (lwb.ToCopy(lwb.PE, c) - lwb.ToCopy(lwb.Bend, c)).normalized * 0.3f);
            }
            Assert.Equal(lwb.Copies, lwb.RingProgress);
            // After Copies passes the progress equals Copies, and one more walk to the next bend
            // ends the ring in the real hall.
            s.WalkTo(lwb.ToCopy(lwb.Bend, c));
            Assert.Equal(LongWayBack.Phase.Cooldown, lwb.State);
            Assert.True(lwb.InReal(s.Me.transform.position));
        }
    }
}
