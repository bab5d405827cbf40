using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Anomalies
{
    // A hallway that, walked the way back, puts the player into a hidden pocket made of
    // several copies of the same hall, set off beside and below the dungeon. A straight
    // hall is copied end to end, with copies of its two neighbouring rooms at the ends.
    // A corner hall is copied four times about a pivot into a ring. Leaving puts the
    // player back at the same place in the real hall, out of sight, with a blink where
    // the way out can be seen.
    internal class LongWayBack : MonoBehaviour
    {
        internal static LongWayBack Instance;
        internal static bool Hold;                  // holds off entering and leaving

        internal enum Phase { Idle, InPocket, Cooldown }

        internal Phase State = Phase.Idle;
        internal int Trips, Swaps, LastSwapFrame;
        internal string LastSwap = "";
        internal int WayInSide = -1;                // which doorway you came in through, learned as you go
        internal int EntrySide = -1;
        // 1 walking from E toward X, -1 the other way. On the ring this is which way round.
        internal int Dir;
        // The hall is a corner: the copies form a ring.
        internal bool Ring;
        internal int RingCur;                       // copy under you right now
        // Copies walked into going forward, less those walked into going back.
        internal int RingProgress;
        bool ringCameOn;

        internal const int RingCopies = 4;

        internal readonly List<DunGen.Doorway> Sides = new List<DunGen.Doorway>();   // every other connected doorway of the hall
        internal readonly List<EndDoor> EndDoors = new List<EndDoor>();
        private readonly List<(Animator real, Animator copy)> lights = new List<(Animator, Animator)>();
        private readonly List<GameObject> standIns = new List<GameObject>();
        private readonly List<Cloner.Copy> hallCopies = new List<Cloner.Copy>();

        internal DunGen.Tile Real;                  // the hall the dungeon sees: never moved
        internal Bounds RealBounds;                 // the bounds it was given then
        internal DunGen.Doorway DoorE, DoorX;       // the doorway at each end
        internal Vector3 PE, PX;                    // their real positions
        internal Vector3 Axis;                      // unit vector from E to X, flattened
        internal Vector3 Right;                     // across the hall
        internal Vector3 Step;                      // PX - PE: one copy length on a straight hall, the E-X chord on a corner
        internal Vector3 Offset;                    // whole-pocket offset from the matching real point
        internal Vector3 OutE, OutX;                // flattened forward of each end doorway
        internal float Length;                      // metres walked through one copy

        internal float Turn;                        // this much round, one copy at a time, to get from E's to X's
        internal Vector3 Pivot;                     // the point the ring turns about
        internal Vector3 Bend;                      // where the two end doorways' outward lines cross
        internal bool BlinkOutE, BlinkOutX;         // whether leaving at each end blinks
        internal int Copies;
        private Bounds pocketBounds;
        private float nextDoorBind, activeSince = -1f;
        private bool shutLogged;
        private float lastNear = -100f;
        private GameObject pocket;
        private Transform cullProxy;
        float enteredAt;
        float cooldownUntil;
        bool wasIn;

        static void V(string s) { if (Plugin.VerboseLog.Value) Plugin.Log.LogInfo("[Long] " + s); }

        static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

        // ------------------------------------------------------------------
        // What the dungeon handed us, and whether it is one the copies go down.
        // ------------------------------------------------------------------

        // Null when the hall can be copied; otherwise why not.
        internal static string PairShape(DunGen.Tile t, DunGen.Doorway a, DunGen.Doorway b, out bool straight)
        {
            straight = false;
            var offset = b.transform.position - a.transform.position;   // from E's doorway to X's
            if (Mathf.Abs(offset.y) > 0.3f) return "not level";
            offset.y = 0;
            float len = offset.magnitude;
            if (len < 1) return "doorways together";

            var axis = offset / len;
            Vector3 fE = Flat(a.transform.forward).normalized, fX = Flat(b.transform.forward).normalized;
            var bounds = t.Bounds;

            if (Vector3.Dot(fE, -axis) >= 0.95f && Vector3.Dot(fX, axis) >= 0.95f)
            {
                if (len < 6 || len > 40) return $"straight {len:F1} m";
                var side = Vector3.Cross(Vector3.up, axis);
                float across = Mathf.Abs(side.x) * bounds.size.x + Mathf.Abs(side.z) * bounds.size.z;
                if (across > 10) return $"straight {across:F1} m wide";
                straight = true;
                return null;
            }

            // A corner: its four turned copies must not overlap.
            if (Mathf.Abs(Vector3.Dot(fE, fX)) < 0.1f)
            {
                if (Mathf.Max(bounds.size.x, bounds.size.z) > 20) return $"corner {bounds.size.x:F0}x{bounds.size.z:F0} m";
                float turn = RingTurn(fE, fX);
                var pivot = RingPivot(a.transform.position, b.transform.position, turn);
                var quarters = new Bounds[RingCopies];
                for (int i = 0; i < RingCopies; i++)
                {
                    quarters[i] = Turned(bounds, pivot, turn * i);
                    quarters[i].Expand(-1);     // 0.5 m either side: copies that only touch do not count
                }
                for (int i = 0; i < RingCopies; i++)
                    for (int j = i + 1; j < RingCopies; j++)
                        if (quarters[i].Intersects(quarters[j])) return "corner ring overlaps";
                return null;
            }

            if (Vector3.Dot(fE, fX) > 0.9f)              return "U-turn (both doorways face one way)";
            if (Vector3.Dot(fE, fX) < -0.9f)             return "offset straight (doorways not in line)";
            return $"angled doorways (dots {Vector3.Dot(fE, -axis):F2}/{Vector3.Dot(fX, axis):F2})";
        }

        // ---- the corner ring ------------------------------------------------------------------

        // The turn from E's doorway to X's, rounded to a quarter.
        static float RingTurn(Vector3 outE, Vector3 outX)
            => Mathf.Round(Vector3.SignedAngle(outE, -outX, Vector3.up) / 90f) * 90f;

        // The point on the ground plane about which turning E's doorway by the turn lands it
        // on X's.
        static Vector3 RingPivot(Vector3 pe, Vector3 px, float turn)
        {
            var r = Quaternion.AngleAxis(turn, Vector3.up);
            var ex = r * Vector3.right;         // where a copy's own +x ends up
            var ez = r * Vector3.forward;
            var c = px - r * pe;
            float a = 1 - ex.x, b = -ez.x, d = -ex.z, f = 1 - ez.z;
            float det = a * f - b * d;
            return new Vector3((c.x * f - b * c.z) / det, 0, (a * c.z - d * c.x) / det);
        }

        // The bounds of a box turned about a pivot, from its eight corners.
        static Bounds Turned(Bounds b, Vector3 pivot, float angle)
        {
            var r = Quaternion.AngleAxis(angle, Vector3.up);
            var min = b.min; var max = b.max;
            var nb = new Bounds(pivot + r * (min - pivot), Vector3.zero);
            for (int i = 0; i < 8; i++)
            {
                var p = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
                nb.Encapsulate(pivot + r * (p - pivot));
            }
            return nb;
        }

        // ------------------------------------------------------------------
        // Build.
        // ------------------------------------------------------------------

        internal static LongWayBack Build(DunGen.Tile hall, DunGen.Doorway e, DunGen.Doorway x,
                                          DunGen.Dungeon dungeon, int seed)
        {
            var go = new GameObject("Anomalies.LongWayBack");
            SceneManager.MoveGameObjectToScene(go, dungeon.gameObject.scene);
            var lwb = go.AddComponent<LongWayBack>();
            lwb.Init(hall, e, x, dungeon, seed);
            Instance = lwb;
            return lwb;
        }

        void Init(DunGen.Tile hall, DunGen.Doorway e, DunGen.Doorway x, DunGen.Dungeon dungeon, int seed)
        {
            Real = hall;
            DoorE = e; DoorX = x;
            RealBounds = hall.Bounds;
            PE = e.transform.position; PX = x.transform.position;
            OutE = Flat(e.transform.forward).normalized;
            OutX = Flat(x.transform.forward).normalized;
            PairShape(hall, e, x, out bool straight);
            Ring = !straight;
            Step = PX - PE;
            var flatStep = Flat(Step); Axis = flatStep.normalized;
            Right = Vector3.Cross(Vector3.up, Axis);
            if (Ring)
            {
                Turn = RingTurn(OutE, OutX);
                Pivot = RingPivot(PE, PX, Turn);
                // The point on E's outward line nearest X's doorway: the bend of the corner,
                // at E's doorway's height.
                Bend = PE - OutE * Vector3.Dot(PE - PX, OutE);
                Bend.y = PE.y;
                Length = Flat(Bend - PE).magnitude + Flat(PX - Bend).magnitude;
            }
            else
            {
                Length = flatStep.magnitude;
            }
            foreach (var s in hall.UsedDoorways)
                if (s != null && s != e && s != x && s.ConnectedDoorway != null) Sides.Add(s);

            var rng = new System.Random(seed ^ 0x10B6);
            Copies = rng.Next(3, 6);
            var ePair = e.ConnectedDoorway.Tile;
            var xPair = x.ConnectedDoorway.Tile;

            // The whole pocket's extent, before it is moved off the dungeon.
            var chain = RealBounds;
            int span = Ring ? RingCopies : Copies;
            for (int i = 1; i < span; i++) chain.Encapsulate(MoveBounds(RealBounds, i, Vector3.zero));
            if (!Ring)
            {
                // The end rooms stand at the two ends of the straight pocket.
                chain.Encapsulate(ePair.Bounds);
                chain.Encapsulate(MoveBounds(xPair.Bounds, Copies - 1, Vector3.zero));
            }
            Offset = PickOffset(dungeon, chain);

            pocketBounds = chain;
            pocketBounds.center += Offset;
            pocketBounds.Expand(2);

            pocket = new GameObject("Pocket");
            pocket.SetActive(false);
            pocket.transform.SetParent(transform, false);

            var keep = PocketKit.PoweredLightAnimators(hall);
            for (int i = 0; i < span; i++)
            {
                var c = Cloner.Make(hall.gameObject, pocket.transform, ToCopy(hall.transform.position, i),
                                    Rot(i) * hall.transform.rotation, keep);
                c.Root.name = $"H{i} {hall.name}";
                PocketKit.CollectLights(c, lights);
                PocketKit.FixCulledState(c, hall);
                hallCopies.Add(c);
                int idx = i;
                foreach (var door in Sides)
                    PocketKit.SealDoorway(door, c.Root.transform, p => ToCopy(p, idx), Rot(idx));
            }

            FitFrames();
            FindEndDoors();
            if (!Ring)
            {
                Room(ePair, e.ConnectedDoorway, Offset, "E");
                Room(xPair, x.ConnectedDoorway, Offset + Step * (Copies - 1), "X");
                BlinkOutE = Sides.Count > 0 || OtherDoorwaySeen(ePair, e.ConnectedDoorway);
                BlinkOutX = Sides.Count > 0 || OtherDoorwaySeen(xPair, x.ConnectedDoorway);
            }

            cullProxy = new GameObject("CullProxy").transform;
            cullProxy.SetParent(transform, false);

            Plugin.Log.LogInfo(!Ring
                ? $"Long Way Back (straight): {hall.name} at {RealBounds.center}, {Length:F1} m from {e.name} to {x.name}, x{Copies} " +
                  $"({Length * Copies:F0} m), rooms {ePair.name} / {xPair.name}, {Sides.Count} side openings walled, pocket offset {Offset}, " +
                  $"{lights.Count} powered lights copied, exit at E {(BlinkOutE ? "blinks" : "unseen")}, at X {(BlinkOutX ? "blinks" : "unseen")}, " +
                  $"doors due at E {EndDoors.Count(d => !d.AtX)}, X {EndDoors.Count(d => d.AtX)}"
                : $"Long Way Back (corner ring): {hall.name} at {RealBounds.center}, {Length:F1} m from {e.name} round the bend to {x.name}, " +
                  $"turn {Turn:F0} about {Pivot}, {Copies} corners ({Length * Copies:F0} m), {Sides.Count} side openings walled, pocket offset {Offset}, " +
                  $"{lights.Count} powered lights copied, doors due at E {EndDoors.Count(d => !d.AtX)}, X {EndDoors.Count(d => d.AtX)}");
        }

        // A spawned door: one with a DoorLock, or a big door the terminal opens.
        internal static bool IsDoorPrefab(GameObject prefab)
            => prefab.GetComponentInChildren<DoorLock>(true) != null
               || prefab.GetComponentsInChildren<TerminalAccessibleObject>(true).Any(t => t.isBigDoor);

        // The door spawners in the two end doorways, each once.
        void FindEndDoors()
        {
            foreach (var (door, atX) in new[] { (DoorE, false), (DoorX, true) })
            {
                var seen = new HashSet<Transform>();
                foreach (var side in new[] { door.UsedDoorPrefabInstance, door.ConnectedDoorway.UsedDoorPrefabInstance })
                {
                    if (side == null) continue;
                    foreach (var spawn in side.GetComponentsInChildren<SpawnSyncedObject>())
                    {
                        if (spawn.spawnPrefab == null || !IsDoorPrefab(spawn.spawnPrefab)) continue;
                        var root = spawn.transform;
                        if (!seen.Add(root)) continue;
                        EndDoors.Add(new EndDoor { AtX = atX, Spawner = root });
                    }
                }
            }
        }

        // Which copies show an end's door: X's in every copy, and E's too unless X has one;
        // then E's is shown in copy 0 alone on a straight hall and in none on a ring.
        IEnumerable<int> DoorCopyIndices(bool atX)
        {
            int n = hallCopies.Count;
            bool atXBound = EndDoors.Any(d => d.AtX);
            if (atX || !atXBound) return Enumerable.Range(0, n);
            return Ring ? Enumerable.Empty<int>() : new[] { 0 };
        }

        // The doors are spawned over the network after the build, so they are looked for
        // every two seconds until each end door has been found near its spawner.
        void BindEndDoors()
        {
            nextDoorBind = Time.time + 2;
            AnimatedObjectTrigger[] all = null;
            foreach (var d in EndDoors)
            {
                if (d.Anim != null) continue;
                all ??= FindObjectsOfType<AnimatedObjectTrigger>();
                foreach (var a in all)
                {
                    if (a.GetComponent<DoorLock>() == null && !(a.GetComponent<TerminalAccessibleObject>()?.isBigDoor ?? false)) continue;
                    var net = a.GetComponentInParent<Unity.Netcode.NetworkObject>();
                    var root = net != null ? net.transform : a.transform;
                    if ((root.position - d.Spawner.position).sqrMagnitude > 0.25f) continue;
                    d.Anim = a; d.Root = root;
                    foreach (int i in DoorCopyIndices(d.AtX))
                    {
                        var c = Cloner.Make(root.gameObject, pocket.transform, ToCopy(root.position, i), Rot(i) * root.rotation);
                        c.Root.name = $"Door{(d.AtX ? "X" : "E")} {i} {root.name}";
                        if (c.RealT.Length == c.CopyT.Length) d.Copies.Add(c);
                        else
                        {
                            Object.Destroy(c.Root);
                            Plugin.Log.LogWarning("Long Way Back: door copy mismatch at " + (d.AtX ? "X" : "E"));
                        }
                    }
                    Plugin.Log.LogInfo($"Long Way Back: bound the door at {(d.AtX ? "X" : "E")} ({root.name}, {(d.Open ? "open" : "shut")}), shown in {d.Copies.Count} copies");
                    break;
                }
            }
        }

        internal bool EndDoorsOpen() => EndDoors.All(d => d.Open);

        void MirrorDoors()
        {
            foreach (var d in EndDoors)
            {
                if (d.Root == null) continue;
                foreach (var c in d.Copies) Cloner.CopyPose(c.RealT, c.CopyT);
            }
        }

        // Whether a doorway of an end room, other than the one back into the hall, can be
        // seen from somewhere in the hallway.
        bool OtherDoorwaySeen(DunGen.Tile room, DunGen.Doorway toHall)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            var heights = new float[] { 0.4f, 1.2f, 2f };
            var offsets = new float[] { -0.6f, 0, 0.6f };
            var eyes = new List<Vector3>();
            foreach (float a in new[] { 0.15f, 0.5f, 0.85f })
                foreach (float off in offsets)
                    eyes.Add(PE + Step * a + Right * off + Vector3.up * 1.6f);
            foreach (var d in room.UsedDoorways)
            {
                if (d == null || d == toHall) continue;
                foreach (float h in heights)
                    foreach (float off in offsets)
                    {
                        var target = d.transform.position + Vector3.up * h + d.transform.right * off;
                        foreach (var eye in eyes)
                            if (Clear(eye, target, mask))
                            {
                                V($"room {room.name}: doorway {d.name} is in view from the hallway");
                                return true;
                            }
                    }
            }
            return false;
        }

        // World geometry only: hits on anything with a network object do not block.
        static bool Clear(Vector3 from, Vector3 to, int mask)
        {
            var d = to - from;
            float len = d.magnitude - 0.3f;     // stop just short of the doorway
            if (len <= 0) return true;
            foreach (var h in Physics.RaycastAll(from, d.normalized, len, mask, QueryTriggerInteraction.Ignore))
                if (h.collider.GetComponentInParent<Unity.Netcode.NetworkObject>() == null) return false;
            return true;
        }

        // Whether any point across a doorway can be seen from the eye.
        static bool Seen(Vector3 eye, Vector3 door, Vector3 right)
        {
            int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            var heights = new float[] { 0.4f, 1.2f, 2f };
            var offsets = new float[] { -0.6f, 0, 0.6f };
            foreach (float h in heights)
                foreach (float off in offsets)
                    if (Clear(eye, door + Vector3.up * h + right * off, mask)) return true;
            return false;
        }

        // Beside and below every tile of the dungeon, but no lower than -560.
        static Vector3 PickOffset(DunGen.Dungeon dungeon, Bounds chain)
        {
            var all = chain;
            foreach (var t in dungeon.AllTiles)
                if (t != null) all.Encapsulate(t.Bounds);
            float dy = all.min.y - 40 - chain.max.y;
            if (chain.min.y + dy < -560) dy = -560 - chain.min.y;
            return new Vector3(all.min.x - 80 - chain.max.x, dy, 0);
        }

        // The door frames between neighbouring copies. When the hall carries both end frames,
        // one of each touching pair is removed; when it carries neither, X's frame is copied in.
        void FitFrames()
        {
            var a = DoorE.UsedDoorPrefabInstance; var b = DoorX.UsedDoorPrefabInstance;
            bool aReal = a != null && a.transform.IsChildOf(Real.transform);
            bool bReal = b != null && b.transform.IsChildOf(Real.transform);
            int n = Ring ? RingCopies : Copies - 1;
            for (int i = 0; i < n; i++)
            {
                int j = (i + 1) % hallCopies.Count;
                if (aReal && bReal)
                {
                    var f = hallCopies[j].Find(a.transform);
                    if (f != null) Object.DestroyImmediate(f.gameObject);
                    continue;
                }
                if (!aReal && !bReal && b != null)
                {
                    var c = Cloner.Make(b, pocket.transform, ToCopy(b.transform.position, i), Rot(i) * b.transform.rotation);
                    c.Root.name = $"Frame {i}/{j}";
                }
            }
        }

        // A copy of an end room with its other doorways sealed.
        void Room(DunGen.Tile room, DunGen.Doorway toHall, Vector3 shift, string tag)
        {
            var c = Cloner.Make(room.gameObject, pocket.transform, room.transform.position + shift,
                                room.transform.rotation, PocketKit.PoweredLightAnimators(room));
            c.Root.name = "Room" + tag + " " + room.name;
            PocketKit.CollectLights(c, lights);
            PocketKit.FixCulledState(c, room);
            int walled = 0, open = 0;
            foreach (var s in room.UsedDoorways)
            {
                if (s == null || s == toHall) continue;
                var piece = PocketKit.SealDoorway(s, c.Root.transform, p => p + shift, Quaternion.identity);
                if (piece != null) walled++; else open++;
            }
            V($"room {tag}: {room.name}, {walled} doorways walled, {open} left open (no blocker)");
        }

        // The turn of copy i.
        internal Quaternion Rot(int i)
            => Ring ? Quaternion.AngleAxis(Turn * i, Vector3.up) : Quaternion.identity;

        Bounds MoveBounds(Bounds b, int i, Vector3 offset)
        {
            if (Ring)
            {
                var turned = Turned(b, Pivot, Turn * i);
                turned.center += offset;
                return turned;
            }
            b.center += offset + Step * i;
            return b;
        }

        // A real position to the same place in copy i.
        internal Vector3 ToCopy(Vector3 realPos, int i)
        {
            if (!Ring) return realPos + Offset + Step * i;
            return Offset + Pivot + Rot(i) * (realPos - Pivot);
        }

        Vector3 FromCopy(Vector3 pocketPos, int i)
        {
            if (!Ring) return pocketPos - Offset - Step * i;
            return Pivot + Quaternion.AngleAxis(-Turn * i, Vector3.up) * (pocketPos - Offset - Pivot);
        }

        // How far along from E, measured on the E-X line.
        float U(Vector3 pocketPos) => Vector3.Dot(pocketPos - Offset - PE, Axis);

        // Which copy a pocket position is in: by distance along on a straight hall, and on a
        // ring by which copy, turned back, puts it nearest the real hall.
        internal int CopyIndex(Vector3 pocketPos)
        {
            if (!Ring) return Mathf.Clamp(Mathf.FloorToInt(U(pocketPos) / Length), 0, Copies - 1);
            int best = 0; float bd = float.MaxValue;
            for (int i = 0; i < RingCopies; i++)
            {
                var p = FromCopy(pocketPos, i) + Vector3.up * 0.5f;
                float d = RealBounds.Contains(p) ? 0 : (RealBounds.ClosestPoint(p) - p).sqrMagnitude;
                if (d < bd) { bd = d; best = i; }
            }
            return best;
        }

        internal Vector3 ToReal(Vector3 pocketPos) => FromCopy(pocketPos, CopyIndex(pocketPos));

        // A copy only ever turns about world up, so a yaw just loses the copy's turn.
        internal float YawToReal(float yaw, Vector3 pocketPos)
            => Ring ? yaw - Turn * CopyIndex(pocketPos) : yaw;

        internal bool InReal(Vector3 feet) => RealBounds.Contains(feet + Vector3.up * 0.5f);
        internal bool InPocket(Vector3 feet) => pocketBounds.Contains(feet + Vector3.up * 0.5f);

        // Copy i's E doorway in the pocket.
        internal Vector3 Joint(int i)
        {
            if (!Ring) return PE + Offset + Step * i;
            return ToCopy(PE, i);
        }

        static float Clock()
        {
            var t = TimeOfDay.Instance;
            return t != null ? 6 + t.normalizedTimeOfDay * t.numberOfHours : 0;
        }

        void Update()
        {
            var p = GameNetworkManager.Instance?.localPlayerController;
            var sor = StartOfRound.Instance;
            if (p == null || sor == null || Real == null) return;
            var feet = p.transform.position;
            bool alive = p.isPlayerControlled && !p.isPlayerDead;
            bool inReal = alive && InReal(feet);

            TrackSides(feet, inReal);
            if (alive && WayInSide >= 0 && State == Phase.Idle && Near(feet)) lastNear = Time.time;
            bool showPocket = State == Phase.InPocket || Time.time - lastNear < 3;

            if (Time.time >= nextDoorBind && EndDoors.Any(d => d.Anim == null)) BindEndDoors();

            if (showPocket != pocket.activeSelf) SetPocket(showPocket);
            if (pocket.activeSelf)
            {
                PocketKit.MirrorLights(lights);
                MirrorDoors();
            }

            switch (State)
            {
                case Phase.Idle:
                    if (inReal && CanEnter(p, feet)) Enter(p, feet);
                    break;
                case Phase.InPocket:
                    InPocketUpdate(p, feet, alive, sor);
                    break;
                case Phase.Cooldown:
                    if (!inReal && Time.time > cooldownUntil)
                    {
                        State = Phase.Idle;
                        V("armed again");
                    }
                    break;
            }
        }

        // In the hall, or near either end doorway on about the same level.
        bool Near(Vector3 feet)
        {
            var toE = feet - PE; var toX = feet - PX;
            toE.y = 0; toX.y = 0;
            return Mathf.Abs(feet.y - PE.y) < 6
                   && (toE.magnitude < 14 || toX.magnitude < 14 || InReal(feet));
        }

        void TrackSides(Vector3 feet, bool inReal)
        {
            if (inReal && !wasIn)
            {
                // Which doorway it came in through: the nearer one.
                EntrySide = (feet - PE).sqrMagnitude <= (feet - PX).sqrMagnitude ? 0 : 1;
                if (WayInSide < 0)
                {
                    WayInSide = EntrySide;
                    V("way in is through " + (EntrySide == 0 ? DoorE.name : DoorX.name));
                }
                V("in the hallway through " + (EntrySide == 0 ? "E" : "X") + (EntrySide != WayInSide ? " (the way back)" : ""));
            }
            if (!inReal && wasIn) EntrySide = -1;
            wasIn = inReal;
        }

        // Only on the way back, late enough in the day, with the pocket shown a moment, both
        // end doors open, partway into the hall, facing along it, and no one else in it.
        bool CanEnter(PlayerControllerB p, Vector3 feet)
        {
            if (Hold) return false;
            if (EntrySide < 0 || WayInSide < 0 || EntrySide == WayInSide) return false;
            if (!Plugin.ForceLongWayBack.Value && Clock() < Plugin.NotBeforeHour.Value) return false;
            if (activeSince < 0f || Time.time - activeSince < 0.5f) return false;
            if (p.inSpecialInteractAnimation || p.isClimbingLadder || p.inAnimationWithEnemy != null || !p.isInsideFactory) return false;
            if (StartOfRound.Instance.shipIsLeaving) return false;
            if (!EndDoorsOpen())
            {
                if (!shutLogged) V("an end door is shut: not taking the long way");
                shutLogged = true;
                return false;
            }
            shutLogged = false;

            var mouth = EntrySide == 0 ? PE : PX;                        // the doorway used
            var forward = -(EntrySide == 0 ? OutE : OutX);              // into the hall along the doorway line
            // On a straight hall, the distance along it from the end used; on a corner, the
            // distance from that doorway, up to the bend.
            float into = Ring ? Flat(feet - mouth).magnitude
                              : EntrySide == 0 ? Vector3.Dot(feet - PE, Axis) : Length - Vector3.Dot(feet - PE, Axis);
            float depth = Ring ? Mathf.Max(2.5f, Flat(Bend - mouth).magnitude) : Length * 0.5f;
            if (into < 1.5f || into > depth) return false;

            var look = Flat(p.gameplayCamera.transform.forward);
            if (Vector3.Dot(look.normalized, forward) < 0.5f) return false;

            return !OtherPlayerIn(p, InReal);
        }

        static bool OtherPlayerIn(PlayerControllerB me, System.Func<Vector3, bool> where)
        {
            foreach (var other in StartOfRound.Instance.allPlayerScripts)
            {
                if (other == null || other == me || !other.isPlayerControlled || other.isPlayerDead) continue;
                if (where(other.transform.position)) return true;
            }
            return false;
        }

        // Which copy a trip starts in: on a straight hall the last copy when walking toward E,
        // otherwise copy 0.
        internal int StartCopy(int dir)
        {
            if (Ring) return 0;
            return dir <= 0 ? Copies - 1 : 0;
        }

        // ------------------------------------------------------------------
        // Enter / travel
        // ------------------------------------------------------------------

        void Enter(PlayerControllerB p, Vector3 feet)
        {
            Trips++;
            Dir = EntrySide == 0 ? 1 : -1;        // toward X counts as forward
            int start = StartCopy(Dir);
            RingCur = start; RingProgress = 0; ringCameOn = true;
            MakeStandIns();
            State = Phase.InPocket;
            enteredAt = Time.time;

            // The move happens while the screen is blinked out.
            Blink.Run(0.45f);
            Swap(p, ToCopy(feet, start), p.transform.eulerAngles.y + (Ring ? Turn * start : 0), "enter (blink)");
            PocketKit.SetCuller(cullProxy, true);
        }

        void InPocketUpdate(PlayerControllerB p, Vector3 feet, bool alive, StartOfRound sor)
        {
            if (!alive)
            {
                // Dead: leave without moving the body.
                Leave(p, null, "died");
                return;
            }

            cullProxy.position = ToReal(p.gameplayCamera.transform.position);

            bool outside = !InPocket(feet);
            bool doorsShut = !EndDoorsOpen();

            if (outside || doorsShut || sor.shipIsLeaving || sor.inShipPhase || Time.time - enteredAt > Plugin.MaxLongSeconds.Value)
            {
                // Outside the pocket, a door shut, the ship leaving or too long: back to the
                // same place in the real hall, with a blink.
                Blink.Run(0.35f);
                Leave(p, (ToReal(feet), YawToReal(p.transform.eulerAngles.y, feet)), outside ? "lost the pocket" : doorsShut ? "a door shut" : sor.shipIsLeaving ? "ship leaving" : "time");
                return;
            }

            if (Ring) { RingUpdate(p, feet); return; }

            if (Hold || Time.time - enteredAt < 1) return;
            float u = U(feet);
            int idx = CopyIndex(feet);

            // Out at either end copy once well into it and the joint behind is out of view.
            if (idx == Copies - 1 && u - Length * (Copies - 1) >= 1.2f
                && PocketKit.OutOfView(p.gameplayCamera, Joint(Copies - 1), Right))
            {
                Out(p, feet, BlinkOutX, Dir > 0 ? "far end" : "turned back");
                return;
            }
            if (idx == 0 && Length - u >= 1.2f && PocketKit.OutOfView(p.gameplayCamera, Joint(1), Right))
            {
                Out(p, feet, BlinkOutE, Dir < 0 ? "far end" : "turned back");
            }
        }

        // A corner. Copies walked into are counted the way they were walked into; out once a
        // full count is done or it has gone back below the start, with the exit out of view.
        void RingUpdate(PlayerControllerB p, Vector3 feet)
        {
            int idx = CopyIndex(feet);
            if (idx != RingCur)
            {
                ringCameOn = idx == (RingCur + Dir + RingCopies) % RingCopies;
                RingProgress += ringCameOn ? 1 : -1;
                RingCur = idx;
                V($"ring copy {idx}, {RingProgress} corners on");
            }
            if (Hold || Time.time - enteredAt < 1) return;
            if (RingProgress < Copies && RingProgress >= 0) return;

            bool onForward = (Dir > 0) == ringCameOn;
            var exitReal = onForward ? DoorE : DoorX;
            var returnReal = onForward ? DoorX : DoorE;
            var exit = ToCopy(exitReal.transform.position, idx);
            var far = ToCopy(returnReal.transform.position, idx);
            if (Flat(feet - exit).magnitude < 1.2f) return;                 // not pulled back in out of jitter
            if (!PocketKit.OutOfView(p.gameplayCamera, exit, Rot(idx) * exitReal.transform.right)) return;

            bool blink = Sides.Count > 0 || Seen(p.gameplayCamera.transform.position, far, Rot(idx) * returnReal.transform.right);
            Out(p, feet, blink, RingProgress >= Copies ? "far end" : "turned back");
        }

        void Out(PlayerControllerB p, Vector3 feet, bool blink, string why)
        {
            // Blink only where the way out can be seen.
            if (blink) Blink.Run(0.35f);
            Leave(p, (ToReal(feet), YawToReal(p.transform.eulerAngles.y, feet)), $"{(blink ? "blink, " : "unseen, ")}{why}");
        }

        void Leave(PlayerControllerB p, (Vector3 pos, float yaw)? to, string why)
        {
            ReturnItems();
            ClearStandIns();
            if (to.HasValue) Swap(p, to.Value.pos, to.Value.yaw, "exit (" + why + ")");
            PocketKit.SetCuller(cullProxy, false);
            State = Phase.Cooldown;
            cooldownUntil = Time.time + 120;
            WayInSide = Dir <= 0 ? 1 : 0;
            V($"left the long way: {why}, {Time.time - enteredAt:F1} s");
        }

        void Swap(PlayerControllerB p, Vector3 pos, float yaw, string kind)
        {
            PocketKit.Teleport(p, pos, yaw);
            Swaps++;
            LastSwapFrame = Time.frameCount;
            LastSwap = kind;
            V($"swap {kind} -> {pos} yaw {yaw:F0} (frame {Time.frameCount})");
        }

        void SetPocket(bool on)
        {
            pocket.SetActive(on);
            activeSince = on ? Time.time : -1f;
            if (on) PocketKit.SnapLights(lights);   // catch the lamps up to where the real ones are
            if (!on) ClearStandIns();                // no stand-ins without a pocket
            V("pocket " + (on ? "shown" : "hidden"));
        }

        void MakeStandIns()
        {
            ClearStandIns();
            int n = hallCopies.Count;
            foreach (var g in FindObjectsOfType<GrabbableObject>())
            {
                if (g == null || g.isHeld || g.isPocketed || !InReal(g.transform.position)) continue;
                for (int i = 0; i < n; i++)
                {
                    var c = Cloner.Make(g.gameObject, pocket.transform, ToCopy(g.transform.position, i),
                                        Rot(i) * g.transform.rotation);
                    c.Root.name = "StandIn " + g.itemProperties?.itemName;
                    foreach (var col in c.Root.GetComponentsInChildren<Collider>(true)) Object.Destroy(col);
                    standIns.Add(c.Root);
                }
            }
            if (standIns.Count > 0) V($"{standIns.Count / n} scrap stand-ins");
        }

        void ClearStandIns()
        {
            foreach (var g in standIns) if (g != null) Object.Destroy(g);
            standIns.Clear();
        }

        // Items left lying in the pocket go back to the same place in the real hall.
        void ReturnItems()
        {
            foreach (var g in FindObjectsOfType<GrabbableObject>())
            {
                if (g == null || g.isHeld || g.isPocketed || !InPocket(g.transform.position)) continue;
                Net.SendReturn(g, ToReal(g.transform.position));
            }
        }

        void OnDestroy()
        {
            PocketKit.SetCuller(cullProxy, false);
            if (Instance == this) Instance = null;
        }

        // A door spawned in one of the two end doorways, and its copies in the pocket.
        internal sealed class EndDoor
        {
            internal bool AtX;
            internal Transform Spawner;
            internal Transform Root;
            internal AnimatedObjectTrigger Anim;
            internal bool Open => Anim != null && Anim.boolValue;
            internal readonly List<Cloner.Copy> Copies = new List<Cloner.Copy>();
        }
    }
}
