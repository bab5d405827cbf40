/*
 * Makes one factory room loop for the local player. At build time it records the room's bounds and
 * its door's position and outward direction, picks a far-off pocket, and clones the room twice
 * into the hidden pocket: A1 shifted by Offset, and A2 further turned 180° about the door point.
 * Each frame, Update shows the pocket while the player is or was recently in the real room,
 * mirrors the lights, and drives an Idle, InPocket, Cooldown cycle. The player is swapped into A1
 * unseen, laps are counted at each crossing between the copies, and after release the player is
 * mapped back to the same spot in the real room. Net carries player snaps and item returns as
 * named messages, which are registered when StartOfRound starts.
 */
using System;
using System.Collections.Generic;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Anomalies
{
    // One looped factory room. Two copies of the room sit in a hidden pocket, one plain and one turned
    // around the door. The player is moved into the copies unseen, walks a few laps through them and is
    // moved back to the matching spot in the real room.
    internal class LoopRoom : MonoBehaviour
    {
        /// <summary>
        /// Idle means armed. InPocket means the player is in the copies. Cooldown lasts at least 60
        /// s after leaving and until the player is out of the real room.
        /// </summary>
        internal enum Phase { Idle, InPocket, Cooldown }

        /// <summary>
        /// Turning about Junction by this rotation maps A1 onto A2.
        /// </summary>
        private static readonly Quaternion Flip = Quaternion.Euler(0, 180f, 0);

        /// <summary>
        /// Pairs of real and copied animators, mirrored every frame while the pocket is shown.
        /// </summary>
        private readonly List<(Animator real, Animator copy)> lights = new List<(Animator, Animator)>();
        /// <summary>
        /// Scrap copies, two per item, one in each copy.
        /// </summary>
        private readonly List<GameObject> standIns = new List<GameObject>();
        private GameObject pocket;
        private Cloner.Copy a1, a2;
        private Transform[] doorReal, doorCopy;
        private DoorLock doorLock;
        private Transform doorSpawner;            // a spawned door that does not exist yet at build time
        private float nextDoorBind;
        private Transform cullProxy;
        /// <summary>
        /// activeSince is -1 while the pocket is hidden. lastInReal starts at -100 so the pocket is
        /// not wanted at start.
        /// </summary>
        private float activeSince = -1f, lastInReal = -100f;

        internal static LoopRoom Instance;
        internal static bool Hold;                // the director's settle window: true while a player is on a fresh target
        internal Tile Real;
        internal Doorway Door;
        internal Bounds RealBounds;
        /// <summary>
        /// DoorFwd points out of the room, and DoorRight is horizontal across the door. Offset
        /// shifts the real room to A1.
        /// </summary>
        internal Vector3 DoorPos, DoorFwd, DoorRight, Offset;

        /// <summary>
        /// The door's place in A1. A1 lies on the inner side of the plane through this point and A2
        /// on the outer side, so the two copies meet back to back at one door.
        /// </summary>
        internal Vector3 Junction => DoorPos + Offset;
        internal DoorLock RealDoor => doorLock;

        internal Phase State = Phase.Idle;
        internal int Laps, LapTarget, Swaps;
        internal int LastSwapFrame;
        internal string LastSwap = "";
        internal string ReleaseReason = "";
        internal readonly List<float> LapStarts = new List<float>();
        internal bool Released;

        private float enteredAt, releasedAt, cooldownUntil;
        /// <summary>
        /// side is the copy the last lap was counted in; entries counts how often the loop was
        /// entered.
        /// </summary>
        private int side, entries;

        private static void V(string s) { if (Plugin.VerboseLog.Value) Plugin.Log.LogInfo("[Loop] " + s); }

        /// <summary>
        /// Lives in the dungeon's scene, so it is unloaded with the level. The newest room becomes
        /// Instance.
        /// </summary>
        internal static LoopRoom Build(Tile tile, Doorway door, Dungeon dungeon, int seed)
        {
            var go = new GameObject("Anomalies.LoopRoom");
            SceneManager.MoveGameObjectToScene(go, dungeon.gameObject.scene);
            var room = go.AddComponent<LoopRoom>();
            room.Init(tile, door, dungeon, seed);
            Instance = room;
            return room;
        }

        private void Init(Tile tile, Doorway door, Dungeon dungeon, int seed)
        {
            Real = tile;
            Door = door;
            RealBounds = tile.Bounds;
            DoorPos = door.transform.position;
            // Only the horizontal part of the door's facing is used.
            var fwd = door.transform.forward; fwd.y = 0;
            fwd.Normalize();
            // make sure it faces out of the room, away from its centre
            Vector3 outward = DoorPos - RealBounds.center; outward.y = 0;
            if (Vector3.Dot(fwd, outward) < 0) fwd = -fwd;
            DoorFwd = fwd;
            // up × forward: for a DoorFwd of (0, 0, 1) this gives (1, 0, 0).
            DoorRight = Vector3.Cross(Vector3.up, fwd);

            Offset = PickOffset(dungeon);

            pocket = new GameObject("Pocket");
            // The pocket starts inactive, so the clones made under it stay dormant until SetPocket
            // shows them.
            pocket.SetActive(false);
            pocket.transform.SetParent(transform, false);

            var keep = PocketKit.PoweredLightAnimators(tile);
            a1 = Cloner.Make(tile.gameObject, pocket.transform, tile.transform.position + Offset, tile.transform.rotation, keep);
            // A2 is placed at the mapped origin with the flipped rotation, so every point of it
            // equals ToA2 of the real point.
            a2 = Cloner.Make(tile.gameObject, pocket.transform, ToA2(tile.transform.position), Flip * tile.transform.rotation, keep);
            a1.Root.name = "A1 " + tile.name;
            a2.Root.name = "A2 " + tile.name;

            foreach (var copy in new[] { a1, a2 })
            {
                PocketKit.CollectLights(copy, lights);
                PocketKit.FixCulledState(copy, tile);
            }

            // the door frame itself: entrance and exit must look and physically be the same thing.
            var frame = door.UsedDoorPrefabInstance;
            if (frame != null)
            {
                Transform inLoop;
                // A frame that is part of the tile is already in A1. A2's copy of it is removed so
                // one door stands at the junction for both copies; a frame outside the tile is
                // cloned into A1 alone.
                if (frame.transform.IsChildOf(tile.transform))
                {
                    inLoop = a1.Find(frame.transform);
                    var other = a2.Find(frame.transform);
                    if (other != null) UnityEngine.Object.DestroyImmediate(other.gameObject);
                }
                else
                {
                    inLoop = Cloner.Make(frame, a1.Root.transform, frame.transform.position + Offset, frame.transform.rotation, null).Root.transform;
                }

                if (inLoop != null)
                {
                    doorReal = frame.GetComponentsInChildren<Transform>(true);
                    doorCopy = inLoop.GetComponentsInChildren<Transform>(true);
                    // Pose copying pairs transforms by index, so hierarchies of different sizes
                    // turn it off.
                    if (doorReal.Length != doorCopy.Length) { doorReal = null; doorCopy = null; }
                }

                doorLock = frame.GetComponentInChildren<DoorLock>(true);

                // The door may be spawned as a synced object after the level is built. Remember its spawner
                // so the door can be bound and copied once it exists.
                if (doorLock == null)
                {
                    // The first spawner whose prefab holds a DoorLock is remembered.
                    foreach (var sso in frame.GetComponentsInChildren<SpawnSyncedObject>(true))
                    {
                        if (sso.spawnPrefab == null) continue;
                        if (sso.spawnPrefab.GetComponentInChildren<DoorLock>(true) == null) continue;
                        doorSpawner = sso.transform;
                        break;
                    }
                }
            }

            cullProxy = new GameObject("CullProxy").transform;
            cullProxy.SetParent(transform, false);

            var rng = new System.Random(seed ^ 0x100F);
            // Next's upper bound is exclusive, so the first lap target is 2, 3 or 4.
            LapTarget = rng.Next(2, 5);

            Plugin.Log.LogInfo($"Loop Room: {tile.name} at {RealBounds.center} (size {RealBounds.size}), door {door.name} facing {DoorFwd}, " +
                               $"pocket offset {Offset}, {lights.Count} powered lights copied, door copy {(doorCopy != null ? "yes" : "no")}{(doorSpawner != null ? ", spawned door due" : "")}, laps {LapTarget}");
        }

        // Put the pocket below the whole dungeon if that keeps it between -560 and -110.
        // Otherwise put it east of the dungeon bounds with a margin.
        private Vector3 PickOffset(Dungeon dungeon)
        {
            var all = RealBounds;
            foreach (var t in dungeon.AllTiles)
                if (t != null) all.Encapsulate(t.Bounds);

            // Example: the lowest tile bottom is -100 and the room spans 0 to 10 in y. Then drop =
            // -140 - 10 = -150, moving the room to -150..-140, which is inside the range, so the
            // offset is (0, -150, 0). For a 20 × 30 m room the footprint is 30 × 1.5 + 5 = 50. The
            // eastward fallback centres the copy 110 m past the dungeon's east edge.
            float footprint = Mathf.Max(RealBounds.size.x, RealBounds.size.z) * 1.5f + 5f;   // pocket footprint estimate
            float drop = (all.min.y - 40f) - RealBounds.max.y;
            if (RealBounds.min.y + drop >= -560f && RealBounds.max.y + drop <= -110f)
                return new Vector3(0, drop, 0);

            return new Vector3(all.max.x + 60f + footprint - RealBounds.center.x, 0, 0);
        }

        internal Vector3 ToA1(Vector3 x) => x + Offset;
        internal Vector3 ToA2(Vector3 x) => Junction + Flip * ((x + Offset) - Junction);
        internal Vector3 FromA1(Vector3 x) => x - Offset;
        /// <summary>
        /// These two invert ToA1 and ToA2. Example: with Offset (0, -300, 0) and DoorPos (10, 0,
        /// 0), ToA2 maps (5, 0, 2) to (15, -300, -2), and FromA2 maps that back to (5, 0, 2).
        /// </summary>
        internal Vector3 FromA2(Vector3 x) => Flip * (x - Junction) + Junction - Offset;

        /// <summary>
        /// The test point is 0.5 m above the feet, so standing on the floor face of the bounds
        /// still counts as inside.
        /// </summary>
        internal bool InReal(Vector3 feet) => RealBounds.Contains(feet + Vector3.up * 0.5f);

        // -1 inside the first copy, 1 inside the turned copy, 0 outside the pocket
        internal int PocketSide(Vector3 feet)
        {
            Vector3 p = feet + Vector3.up * 0.5f;
            // On or behind the junction plane the point can only be in A1, and beyond it only in
            // A2. Either way it must map back into the room's bounds, otherwise the answer is 0.
            if (Vector3.Dot(p - Junction, DoorFwd) <= 0) return RealBounds.Contains(FromA1(p)) ? -1 : 0;
            return RealBounds.Contains(FromA2(p)) ? 1 : 0;
        }

        // spawned doors appear after this room was built; find the one at the spawner and copy it into the pocket.
        private void BindSpawnedDoor()
        {
            // Retried at most once a second until a door is bound.
            nextDoorBind = Time.time + 1f;
            foreach (var dl in UnityEngine.Object.FindObjectsOfType<DoorLock>())
            {
                var no = dl.GetComponentInParent<NetworkObject>();
                var root = no != null ? no.transform : dl.transform;
                // Only a door whose root is within 0.5 m of the spawner (0.25 squared) is taken.
                if ((root.position - doorSpawner.position).sqrMagnitude > 0.25f) continue;
                var copy = Cloner.Make(root.gameObject, a1.Root.transform, root.position + Offset, root.rotation, null);
                var real = root.GetComponentsInChildren<Transform>(true);
                var cp = copy.Root.GetComponentsInChildren<Transform>(true);
                // On a size mismatch the earlier pose arrays are kept. doorLock is still set
                // below, which ends the retries.
                if (real.Length == cp.Length) { doorReal = real; doorCopy = cp; }
                doorLock = dl;
                Plugin.Log.LogInfo($"Loop Room: bound spawned door {root.name} ({(doorCopy != null ? "copied" : "copy mismatch")})");
                return;
            }
        }

        /// <summary>
        /// With no door and no spawner, the way counts as open. With a spawner whose door is not
        /// yet bound, it counts as shut. Otherwise the door's private isDoorOpened field is read.
        /// </summary>
        private bool DoorIsOpen() => doorLock == null ? doorSpawner == null
            : HarmonyLib.Traverse.Create(doorLock).Field("isDoorOpened").GetValue<bool>();

        private static float Clock()
        {
            var t = TimeOfDay.Instance;
            // Example: halfway through an 18-hour day gives 6 + 0.5 × 18 = 15. With no TimeOfDay
            // the clock reads 0.
            return t == null ? 0 : 6f + t.normalizedTimeOfDay * t.numberOfHours;   // same shape as the selector's clock
        }

        private void Update()
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            var sor = StartOfRound.Instance;
            if (p == null || sor == null || Real == null) return;

            if (doorSpawner != null && doorLock == null && Time.time >= nextDoorBind) BindSpawnedDoor();

            Vector3 feet = p.transform.position;
            // A dead or uncontrolled player counts as being neither in the room nor in the pocket.
            bool alive = p.isPlayerControlled && !p.isPlayerDead;
            bool inside = alive && InReal(feet);
            if (inside) lastInReal = Time.time;
            int s = alive ? PocketSide(feet) : 0;

            // Being in the real room shows the pocket, and it stays shown 5 s after leaving.
            // CanEnter also waits 0.5 s after showing, so the copies are up before any swap.
            bool wantPocket = State == Phase.InPocket || (Time.time - lastInReal) < 5f;
            if (wantPocket != pocket.activeSelf) SetPocket(wantPocket);
            if (pocket.activeSelf) PocketKit.MirrorLights(lights);

            switch (State)
            {
                case Phase.Idle:
                    if (inside && CanEnter(p, feet)) Enter(p, feet);
                    break;
                case Phase.InPocket:
                    InPocket(p, feet, s, alive, sor);
                    break;
                case Phase.Cooldown:
                    // Re-arms only once the cooldown has passed and the player is outside the real
                    // room.
                    if (!inside && Time.time > cooldownUntil) { State = Phase.Idle; V("armed again"); }
                    break;
            }
        }

        /// <summary>
        /// Entry needs all of the following: no director hold, the configured hour reached unless
        /// forced, the pocket shown for 0.5 s, no animation, ladder or enemy grab, the player
        /// inside the factory, the ship not leaving, and an open door. It also needs
        /// PocketKit.OutOfView to accept the camera against the door point.
        /// </summary>
        private bool CanEnter(PlayerControllerB p, Vector3 feet)
        {
            if (Hold) return false;
            if (!Plugin.ForceLoopRoom.Value && Clock() < Plugin.NotBeforeHour.Value) return false;
            if (activeSince < 0 || Time.time - activeSince < 0.5f) return false;
            if (p.inSpecialInteractAnimation || p.isClimbingLadder || p.inAnimationWithEnemy != null || !p.isInsideFactory) return false;
            if (StartOfRound.Instance.shipIsLeaving) return false;
            if (Vector3.Dot(DoorPos - feet, DoorFwd) < 1.2f) return false;   // must have walked through to the far side
            if (!DoorIsOpen()) return false;
            if (OtherPlayerIn(p, InReal)) return false;                      // loop is local-only, nobody else there to see it
            return PocketKit.OutOfView(p.gameplayCamera, DoorPos, DoorRight);
        }

        private static bool OtherPlayerIn(PlayerControllerB me, Func<Vector3, bool> where)
        {
            foreach (var o in StartOfRound.Instance.allPlayerScripts)
                if (o != null && o != me && o.isPlayerControlled && !o.isPlayerDead && where(o.transform.position))
                    return true;
            return false;
        }

        private void Enter(PlayerControllerB p, Vector3 feet)
        {
            entries++;

            // the copied door takes the real door's pose before anything below reads it.
            if (doorReal != null) Cloner.CopyPose(doorReal, doorCopy);

            MakeStandIns();
            State = Phase.InPocket;
            Laps = 0; Released = false; ReleaseReason = "";
            enteredAt = Time.time;
            LapStarts.Clear(); LapStarts.Add(enteredAt);
            // Starting on side -1 (A1) means the first lap is counted on reaching A2.
            side = -1;
            // The first entry keeps the seeded target; later ones draw 2 to 4 again.
            if (entries > 1) LapTarget = UnityEngine.Random.Range(2, 5);

            // A1 is not turned, so the yaw is kept.
            Swap(p, ToA1(feet), p.transform.eulerAngles.y, "enter");
            SetCuller(true);
        }

        private void InPocket(PlayerControllerB p, Vector3 feet, int s, bool alive, StartOfRound sor)
        {
            // a dead player is not moved back.
            if (!alive) { Leave(p, null, "died"); return; }

            UpdateCullProxy(p, s);

            // Every change of copy is a lap. With LapTarget 3, the crossings A2, A1, A2 give laps
            // 1, 2 and 3, and then the loop is released.
            if (s != 0 && s != side)
            {
                side = s;
                Laps++;
                LapStarts.Add(Time.time);
                V($"lap {Laps}/{LapTarget}");
            }

            if (!Released)
            {
                // Checked in this order, and only until the first release, so only one reason is
                // kept.
                if (Laps >= LapTarget) Release("laps");
                else if (Time.time - enteredAt > Plugin.MaxLoopSeconds.Value) Release("time");
                else if (OtherPlayerIn(p, InReal)) Release("crewmate in the real room");
            }

            // Forced exits happen when the ship is leaving or in its phase, when the player is in
            // neither copy, or when 30 s have passed since release without an unseen exit.
            bool gameWantsToMove = sor.shipIsLeaving || sor.inShipPhase || s == 0
                || (Released && Time.time - releasedAt > 30f);
            if (gameWantsToMove)
            {
                Blink.Run(0.35f);
                // When the player is in neither copy, the last counted side picks the mapping.
                ExitTo(p, feet, s == 0 ? side : s, sor.shipIsLeaving ? "ship leaving" : s == 0 ? "lost the pocket" : "forced");
                return;
            }

            // once released, leave the loop unseen, away from the junction plane.
            if (Released && !Hold && Mathf.Abs(Vector3.Dot(feet - Junction, DoorFwd)) >= 1.2f
                && PocketKit.OutOfView(p.gameplayCamera, Junction, DoorRight))
                ExitTo(p, feet, s, "unseen");
        }

        private void Release(string why) { Released = true; releasedAt = Time.time; ReleaseReason = why; V("released: " + why); }

        private void ExitTo(PlayerControllerB p, Vector3 feet, int s, string why)
        {
            Vector3 to; float yaw = p.transform.eulerAngles.y;
            // A2 is turned, so the facing turns back too: yaw 0 in A2 becomes 180 in the real
            // room.
            if (s > 0) { to = FromA2(feet); yaw += 180f; }
            else to = FromA1(feet);
            Leave(p, (to, yaw), why);
        }

        private void Leave(PlayerControllerB p, (Vector3 to, float yaw)? dest, string why)
        {
            ReturnItems();
            ClearStandIns();
            if (dest.HasValue) Swap(p, dest.Value.to, dest.Value.yaw, "exit (" + why + ")");
            SetCuller(false);
            State = Phase.Cooldown;
            cooldownUntil = Time.time + 60f;
            V($"left the loop: {why}, {Laps} laps, {Time.time - enteredAt:F1} s");
        }

        private void Swap(PlayerControllerB p, Vector3 pos, float yaw, string kind)
        {
            PocketKit.Teleport(p, pos, yaw);
            Swaps++;
            LastSwapFrame = Time.frameCount;
            LastSwap = kind;
            V($"swap {kind} -> {pos} yaw {yaw:F0} (frame {Time.frameCount})");
        }

        // ---- pocket activation

        private void SetPocket(bool on)
        {
            pocket.SetActive(on);
            activeSince = on ? Time.time : -1f;
            if (on) PocketKit.SnapLights(lights);
            if (!on) ClearStandIns();
            V("pocket " + (on ? "shown" : "hidden"));
        }

        private void SetCuller(bool inPocket) => PocketKit.SetCuller(cullProxy, inPocket);

        // the cull proxy stands where the camera would be in the real room
        private void UpdateCullProxy(PlayerControllerB p, int s)
        {
            Vector3 cam = p.gameplayCamera.transform.position;
            // In A2 the camera is mapped from A2; in A1, or in neither copy, it is mapped from A1.
            cullProxy.position = s > 0 ? FromA2(cam) : FromA1(cam);
        }

        // scrap lying in the real room is shown in both copies as collider-less stand-ins.
        private void MakeStandIns()
        {
            ClearStandIns();
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                // Held and pocketed items are left out.
                if (g == null || g.isHeld || g.isPocketed) continue;
                if (!InReal(g.transform.position)) continue;
                var a = Cloner.Make(g.gameObject, a1.Root.transform, ToA1(g.transform.position), g.transform.rotation, null);
                var b = Cloner.Make(g.gameObject, a2.Root.transform, ToA2(g.transform.position), Flip * g.transform.rotation, null);
                foreach (var c in new[] { a, b })
                {
                    c.Root.name = "StandIn " + g.itemProperties?.itemName;
                    // Without colliders the copies cannot be picked up or bumped into. Destroy
                    // takes effect at the end of the frame.
                    foreach (var col in c.Root.GetComponentsInChildren<Collider>(true)) Destroy(col);
                    standIns.Add(c.Root);
                }
            }
            // Halved because each item gives two copies.
            if (standIns.Count > 0) V($"{standIns.Count / 2} scrap stand-ins");
        }

        private void ClearStandIns()
        {
            foreach (var g in standIns) if (g != null) Destroy(g);
            standIns.Clear();
        }

        // an item that was dropped in the pocket goes back to the matching spot in the real room.
        private void ReturnItems()
        {
            foreach (var g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (g == null || g.isHeld || g.isPocketed) continue;
                // Only loose items lying in either copy are moved, each to its mapped real spot.
                int s = PocketSide(g.transform.position);
                if (s == 0) continue;
                var pos = s > 0 ? FromA2(g.transform.position) : FromA1(g.transform.position);
                Net.SendReturn(g, pos);
            }
        }

        private void OnDestroy()
        {
            // Leaves the culler in its normal state when the room goes away.
            SetCuller(false);
            if (Instance == this) Instance = null;
        }
    }

    // Teleports and item returns, relayed by the server so they reach the other clients.
    internal static class Net
    {
        /// <summary>
        /// Names of the two named messages, shared by sender and handlers.
        /// </summary>
        private const string SnapMsg = "Anomalies.Snap";
        private const string ReturnMsg = "Anomalies.Return";

        // re-register whenever the messaging manager changes.
        private static CustomMessagingManager registeredOn;

        /// <summary>
        /// Registers both handlers once per messaging manager; a new manager gets them again.
        /// </summary>
        internal static void Register()
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || nm.CustomMessagingManager == null || registeredOn == nm.CustomMessagingManager) return;
            nm.CustomMessagingManager.RegisterNamedMessageHandler(SnapMsg, OnSnap);
            nm.CustomMessagingManager.RegisterNamedMessageHandler(ReturnMsg, OnReturn);
            registeredOn = nm.CustomMessagingManager;
        }

        internal static void SendSnap(PlayerControllerB p, Vector3 pos, float yaw)
        {
            var nm = NetworkManager.Singleton;
            if (nm == null || !nm.IsListening) return;
            // The message holds an int, a Vector3 and a float, 20 bytes in all, within the 32
            // reserved.
            using var w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp);
            int id = (int)p.playerClientId;
            w.WriteValueSafe(in id);
            w.WriteValueSafe(in pos);
            w.WriteValueSafe(in yaw);
            // The server sends to every client. A client sends to the server, which relays it in
            // OnSnap.
            if (nm.IsServer) nm.CustomMessagingManager.SendNamedMessageToAll(SnapMsg, w, NetworkDelivery.ReliableSequenced);
            else nm.CustomMessagingManager.SendNamedMessage(SnapMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }

        private static void OnSnap(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out int id);
            r.ReadValueSafe(out Vector3 pos);
            r.ReadValueSafe(out float yaw);
            var nm = NetworkManager.Singleton;
            // The server forwards a client's snap only if it moves the sender's own player. It
            // skips the sender and client 0 and then applies the snap itself.
            if (nm.IsServer && sender != 0)
            {
                if (!IsSendersPlayer(sender, id)) return;
                using var w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp);
                w.WriteValueSafe(in id); w.WriteValueSafe(in pos); w.WriteValueSafe(in yaw);
                foreach (var c in nm.ConnectedClientsIds)
                    if (c != sender && c != 0) nm.CustomMessagingManager.SendNamedMessage(SnapMsg, c, w, NetworkDelivery.ReliableSequenced);
            }
            var sor = StartOfRound.Instance;
            if (sor == null || id < 0 || id >= sor.allPlayerScripts.Length) return;
            var o = sor.allPlayerScripts[id];
            // A snap never moves the receiving client's own player, which was already moved
            // locally.
            if (o == null || o == GameNetworkManager.Instance.localPlayerController) return;
            o.TeleportPlayer(pos, true, yaw, false, true);
            if (Plugin.VerboseLog.Value) Plugin.Log.LogInfo($"[Loop] snapped {o.playerUsername} to {pos}");
        }

        // a client may only move its own player.
        private static bool IsSendersPlayer(ulong sender, int id)
        {
            var sor = StartOfRound.Instance;
            if (sor == null || id < 0 || id >= sor.allPlayerScripts.Length) return false;
            var o = sor.allPlayerScripts[id];
            return o != null && o.actualClientId == sender;
        }

        internal static void SendReturn(GrabbableObject g, Vector3 to)
        {
            var nm = NetworkManager.Singleton;
            // Without a listening network or a NetworkObject, the item is placed locally only.
            if (nm == null || !nm.IsListening || g.NetworkObject == null) { Place(g, to); return; }
            using var w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp);
            ulong id = g.NetworkObjectId;
            w.WriteValueSafe(in id);
            w.WriteValueSafe(in to);
            if (nm.IsServer)
            {
                Place(g, to);
                nm.CustomMessagingManager.SendNamedMessageToAll(ReturnMsg, w, NetworkDelivery.ReliableSequenced);
            }
            else nm.CustomMessagingManager.SendNamedMessage(ReturnMsg, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableSequenced);
        }

        private static void OnReturn(ulong sender, FastBufferReader r)
        {
            r.ReadValueSafe(out ulong id);
            r.ReadValueSafe(out Vector3 to);
            var nm = NetworkManager.Singleton;
            // The server rebroadcasts a client's return to everyone. Each receiver then places the
            // item it finds spawned under that id and ignores unknown ids.
            if (nm.IsServer && sender != 0)
                using (var w = new FastBufferWriter(32, Unity.Collections.Allocator.Temp))
                {
                    w.WriteValueSafe(in id); w.WriteValueSafe(in to);
                    nm.CustomMessagingManager.SendNamedMessageToAll(ReturnMsg, w, NetworkDelivery.ReliableSequenced);
                }
            if (nm.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj) && obj.TryGetComponent<GrabbableObject>(out var g)) Place(g, to);
        }

        private static void Place(GrabbableObject g, Vector3 to)
        {
            if (g.isHeld || g.isPocketed) return;   // do not yank something out of someone's hand
            g.transform.position = to;
            // The floor positions are stored in the parent's space; with no parent, world and
            // local coincide.
            var local = g.transform.parent != null ? g.transform.parent.InverseTransformPoint(to) : to;
            g.targetFloorPosition = local;
            // Start and target are the same point, with the fall marked finished, so the item
            // stays where it is put.
            g.startFallingPosition = local;
            g.fallTime = 1f;
            g.hasHitGround = true;
        }
    }

    /// <summary>
    /// Runs after each StartOfRound.Start, and Register skips a manager it has already served.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class RegisterNetPatch
    {
        private static void Postfix() => Net.Register();
    }
}
