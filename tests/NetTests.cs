using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace Anomalies.Tests
{
    // The relay, shown by handing each message sent to the receiving peer's handler.
    public class NetTests
    {
        const string Snap = "Anomalies.Snap", Return = "Anomalies.Return";

        static byte[] SnapBytes(int id, Vector3 pos, float yaw)
        {
            using var w = new FastBufferWriter(32, Allocator.Temp);
            w.WriteValueSafe(in id); w.WriteValueSafe(in pos); w.WriteValueSafe(in yaw);
            return w.ToArray();
        }

        [Fact]
        public void ServerRelaysSnapsAndReturns()
        {
            var s = Game.Start();
            var nm = NetworkManager.Singleton;
            var cmm = nm.CustomMessagingManager;
            nm.ConnectedClientsIds.Add(2);
            Assert.Equal(new[] { Return, Snap }, cmm.Handlers.Keys.OrderBy(k => k));   // registered when StartOfRound started

            // client 1 moves its own player: the server moves him and relays to client 2 alone
            var to = new Vector3(3, -200, 1);
            cmm.Deliver(Snap, 1, SnapBytes(1, to, 45f));
            Assert.Equal(to, s.Crew.transform.position);
            Assert.Equal(new ulong[] { 2 }, cmm.Sent.Where(m => m.name == Snap).Select(m => m.to));

            // the server's own teleport goes to every client
            cmm.Sent.Clear();
            PocketKit.Teleport(s.Me, new Vector3(1, -200, 1), 0f);
            Assert.Equal(new ulong[] { 1, 2 }, cmm.Sent.Select(m => m.to));

            // a client's item return: the server places it and relays it
            cmm.Sent.Clear();
            var item = Object.FindObjectsOfType<GrabbableObject>().First();
            var spot = new Vector3(4, -200, 4);
            using (var w = new FastBufferWriter(32, Allocator.Temp))
            {
                ulong id = item.NetworkObjectId;
                w.WriteValueSafe(in id); w.WriteValueSafe(in spot);
                cmm.Deliver(Return, 1, w.ToArray());
            }
            Assert.Equal(spot, item.transform.position);
            Assert.Equal(spot, item.targetFloorPosition);
            Assert.Equal(new ulong[] { 1, 2 }, cmm.Sent.Where(m => m.name == Return).Select(m => m.to));

            // on client 1: the server's snap of client 1's own player does not move him; of another it does
            nm.IsServer = false; nm.LocalClientId = 1;
            GameNetworkManager.Instance.localPlayerController = s.Crew;
            cmm.Deliver(Snap, 0, SnapBytes(1, Vector3.zero, 0f));
            Assert.Equal(to, s.Crew.transform.position);
            cmm.Deliver(Snap, 0, SnapBytes(0, new Vector3(2, -200, 2), 0f));
            Assert.Equal(new Vector3(2, -200, 2), s.Me.transform.position);
        }

        [Fact]
        public void SnapsOfAnotherPlayerAndHeldItemsAreRefused()
        {
            var s = Game.Start();
            var cmm = NetworkManager.Singleton.CustomMessagingManager;
            var mine = s.Me.transform.position;
            cmm.Deliver(Snap, 1, SnapBytes(0, new Vector3(9, -200, 9), 0f));   // client 1 names the host's player
            Assert.Equal(mine, s.Me.transform.position);
            Assert.Empty(cmm.Sent);

            // no network: an item return is placed at once; a held item never moves
            NetworkManager.Singleton.IsListening = false;
            var items = Object.FindObjectsOfType<GrabbableObject>();
            Net.SendReturn(items[0], new Vector3(5, -200, 5));
            Assert.Equal(new Vector3(5, -200, 5), items[0].transform.position);
            items[1].isHeld = true;
            var held = items[1].transform.position;
            Net.SendReturn(items[1], new Vector3(6, -200, 6));
            Assert.Equal(held, items[1].transform.position);
            Assert.Empty(cmm.Sent);
        }

        [Fact]
        public void LoopRoomTripSendsItsSnaps()
        {
            var s = Game.Start("[Testing]\nForceLoopRoom = true\n");
            s.Run("walk 12 0");
            s.Run("walk 0 8");
            s.Run("wait 1");
            var sent = NetworkManager.Singleton.CustomMessagingManager.Sent;
            Assert.Equal(LoopRoom.Phase.InPocket, LoopRoom.Instance.State);
            Assert.Contains(sent, m => m.name == Snap && m.to == 1);
        }
    }
}
