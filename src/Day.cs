#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using HarmonyLib;
using UnityEngine;

namespace Anomalies {
    internal enum Kind { LoopRoom, LongWayBack, DriftRoom, ShyLights }

    // Which anomalies does this day have, and place them. The die is the shared map seed, so host and clients agree.
    // A day holds one or two of: a Loop Room (one room deep), a Long Way Back (a hallway whose way back runs long),
    // a Drift Room (low gravity) and Shy Lights (lamps that fade while watched), besides the forced ones.
    internal static class Day {
        // Test overrides: prefer a Loop Room door that spawns a lock, and restrict the hallway shape.
        internal static bool PreferDoorForTest;
        internal static string? TestShape;

        internal static readonly List<Kind> Today = new();

        // weighted kinds for the day's pick
        private static readonly (Kind kind, int w)[] Weights = {
            (Kind.LoopRoom, 35),
            (Kind.LongWayBack, 25),
            (Kind.DriftRoom, 20),
            (Kind.ShyLights, 20),
        };

        internal static List<Kind> Draw(int seed, float dayChance) => Draw(seed, dayChance, out _);

        // the picks, and the die the placement picks go on drawing from
        internal static List<Kind> Draw(int seed, float dayChance, out System.Random rng) {
            var outcome = new List<Kind>();
            rng = new System.Random(seed ^ 0xA11);
            var active = rng.NextDouble() < dayChance;
            var count = rng.Next(1, 3);  // 1-2 kinds
            var pool = Weights.ToList();
            for (var i = 0; i < count && pool.Count > 0; i++) {
                var roll = rng.Next(pool.Sum(w => w.w));
                var idx = 0;
                while (roll >= pool[idx].w) roll -= pool[idx++].w;
                outcome.Add(pool[idx].kind);
                pool.RemoveAt(idx);
            }
            if (!active) outcome.Clear();
            return outcome;
        }

        // every eligible loop-room door, for picking one or testing the layout
        internal static List<(Tile room, Doorway door)> LoopCandidates(Dungeon dungeon) {
            var spots = new List<(Tile, Doorway)>();
            var entry0 = dungeon.MainPathTiles.Count > 0 ? dungeon.MainPathTiles[0] : null;
            foreach (var t in dungeon.AllTiles) {
                if (t == null || t == entry0 || t.UsedDoorways.Count != 1) continue;
                if (!NormalSize(t.Bounds) || Special(t)) continue;
                if (t.GetComponentsInChildren<Light>(true).Length == 0) continue;
                var door = t.UsedDoorways[0];
                if (door == null || door.ConnectedDoorway == null) continue;
                if (HasSecureDoor(door) || HasSecureDoor(door.ConnectedDoorway)) continue; // a keypad/pickable door sits inside a frame the seal won't carry
                spots.Add((t, door));
            }
            return spots;
        }

        private static bool NormalSize(Bounds b) =>
            Mathf.Min(b.size.x, b.size.z) >= 5f && Mathf.Max(b.size.x, b.size.z) <= 40f && b.size.y <= 20f;

        // rooms for a one-room effect: normal size, not the entrance, nothing special, not taken today
        internal static List<Tile> RoomCandidates(Dungeon dungeon, HashSet<Tile> taken) {
            var entry0 = dungeon.MainPathTiles.Count > 0 ? dungeon.MainPathTiles[0] : null;
            return dungeon.AllTiles.Where(t => t != null && t != entry0 && !taken.Contains(t) && NormalSize(t.Bounds) && !Special(t)).ToList();
        }

        // Why each hall failed, for the log: which check knocks most halls out tells us which rule is too tight
        private record struct HallScan(Dictionary<string, int> Why, Tile? Cur, List<string> Detail);

        private static void WhyNo(string r, string? m, ref HallScan s) {
            s.Why.TryGetValue(r, out var c);
            s.Why[r] = c + 1;
            if (s.Cur != null && s.Cur.UsedDoorways.Count >= 2)
                s.Detail.Add(s.Cur.name.Replace("(Clone)", "") + " " + r + (m != null ? " (" + m + ")" : ""));
        }

        // The candidate rooms for a Long Way Back: tiles with two connected ends, not the main entry.
        internal static List<(Tile room, Doorway a, Doorway b)> HallCandidates(Dungeon dungeon) {
            var spots = new List<(Tile, Doorway, Doorway)>();
            var s = new HallScan { Why = new(), Detail = new(), Cur = null };
            var entry0 = dungeon.MainPathTiles.Count > 0 ? dungeon.MainPathTiles[0] : null;
            int sStraight = 0, sCorner = 0;
            foreach (var t in dungeon.AllTiles) {
                if (t == null || t == entry0) continue;
                s.Cur = t;
                // The connected openings: two are the ends, any others must be able to take a blocker.
                var ways = t.UsedDoorways.Where(d => d != null && d.ConnectedDoorway != null).ToList();
                if (ways.Count < 2) { WhyNo("dead end", null, ref s); continue; }
                var bd = t.Bounds;
                if (bd.size.y > 12f) { WhyNo("taller than 12 m", $"h {bd.size.y:F1}", ref s); continue; } // halls only, not full-height rooms
                // A straight pair, else the two ends of a corner.
                Doorway? a = null, b = null;
                var straight = false;
                string? why = null;
                for (var i = 0; i < ways.Count && !straight; i++)
                    for (var j = i + 1; j < ways.Count && !straight; j++) {
                        var da = ways[i]; var db = ways[j];
                        var reason = LongWayBack.PairShape(t, da, db, out var c);
                        if (reason != null) { why = why ?? reason; continue; }
                        if (c) { a = da; b = db; straight = true; }
                        else if (a == null) { a = da; b = db; }  // keep a corner candidate, but keep looking for a straight pair
                    }
                if (a == null) { WhyNo("no straight or corner pair", why, ref s); continue; }
                if (TestShape == "straight" && !straight) { WhyNo("test: not straight", null, ref s); continue; }
                if (TestShape == "corner" && straight) { WhyNo("test: not a corner", null, ref s); continue; }
                var extras = ways.Where(d => d != a && d != b).ToList();
                if (extras.Any(d => !d.BlockerPrefabWeights.Any(w => w != null && w.GameObject != null))) { WhyNo("side opening has no blocker", null, ref s); continue; }
                // No light to see by, or an entrance, apparatus or breaker box in the hall or the rooms it leads to, means no fit.
                if (t.GetComponentsInChildren<Light>(true).Length == 0) { WhyNo("no light", null, ref s); continue; }
                if (Special(t) || Special(a.ConnectedDoorway.Tile) || Special(b.ConnectedDoorway.Tile)) { WhyNo("entrance/apparatus/breaker", null, ref s); continue; }
                // the two ends must lead to different rooms
                if (a.ConnectedDoorway.Tile == b.ConnectedDoorway.Tile) { WhyNo("both ends one room", null, ref s); continue; }
                // a locked door or a big terminal door at either end is built into a frame the seal can't carry
                if (FrameDoor(a) || FrameDoor(a.ConnectedDoorway) || FrameDoor(b) || FrameDoor(b.ConnectedDoorway)) { WhyNo("door built into a frame", null, ref s); continue; }
                if (straight) sStraight++; else sCorner++;
                spots.Add((t, a, b));
            }
            if (Plugin.VerboseLog.Value)
                Plugin.Log.LogInfo($"[Long] flow {(dungeon.DungeonFlow != null ? dungeon.DungeonFlow.name : "?")}: {dungeon.AllTiles.Count} tiles, {spots.Count} fit ({sStraight} straight, {sCorner} corner); rejected: " +
                                   (s.Why.Count == 0 ? "none" : string.Join(", ", s.Why.OrderByDescending(k => k.Value).Select(k => $"{k.Key} {k.Value}"))));
            if (Plugin.VerboseLog.Value && s.Detail.Count > 0)
                Plugin.Log.LogInfo("[Long] rejects: " + string.Join("; ", s.Detail));
            return spots;
        }

        private static bool Special(Tile t) {
            if (t.GetComponentInChildren<EntranceTeleport>(false) != null || t.GetComponentInChildren<LungProp>(false) != null ||
                t.GetComponentInChildren<BreakerBox>(false) != null) return true;
            return t.GetComponentsInChildren<SpawnSyncedObject>(false).Any(s =>
                s.spawnPrefab != null && (s.spawnPrefab.GetComponentInChildren<BreakerBox>(true) != null ||
                                          s.spawnPrefab.GetComponentInChildren<EntranceTeleport>(true) != null ||
                                          s.spawnPrefab.GetComponentInChildren<LungProp>(true) != null));
        }

        // a placed door with a lock, or a big door worked from the terminal
        private static bool FrameDoor(Doorway d) {
            var inst = d.UsedDoorPrefabInstance;
            if (inst != null)
                return inst.GetComponentInChildren<DoorLock>(false) != null ||
                       inst.GetComponentsInChildren<TerminalAccessibleObject>(false).Any(t => t.isBigDoor);
            return false;
        }

        // a placed door that holds, or spawns, something worked from the terminal
        private static bool HasSecureDoor(Doorway d) {
            var inst = d.UsedDoorPrefabInstance;
            if (inst == null) return false;
            if (inst.GetComponentInChildren<TerminalAccessibleObject>(true) != null) return true;
            return inst.GetComponentsInChildren<SpawnSyncedObject>(true).Any(s =>
                s.spawnPrefab != null && s.spawnPrefab.GetComponentInChildren<TerminalAccessibleObject>(true) != null);
        }

        internal static void OnLevelReady() {
            Today.Clear();
            var rm = RoundManager.Instance;
            var som = StartOfRound.Instance;
            var dungeon = rm?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (rm == null || som == null || dungeon == null) {
                Plugin.Log.LogWarning("no dungeon: no anomalies today");
                return;
            }

            var seed = som.randomMapSeed; // same value on every peer
            Today.AddRange(Draw(seed, Plugin.DayChance.Value, out var rng));
            if (Plugin.ForceLoopRoom.Value && !Today.Contains(Kind.LoopRoom)) Today.Insert(0, Kind.LoopRoom);
            if (Plugin.ForceLongWayBack.Value && !Today.Contains(Kind.LongWayBack)) Today.Add(Kind.LongWayBack);
            if (Plugin.ForceDriftRoom.Value && !Today.Contains(Kind.DriftRoom)) Today.Add(Kind.DriftRoom);
            if (Plugin.ForceShyLights.Value && !Today.Contains(Kind.ShyLights)) Today.Add(Kind.ShyLights);
            Plugin.Log.LogInfo($"seed {seed}: anomalies today: {(Today.Count == 0 ? "none" : string.Join(", ", Today))}");

            if (Today.Contains(Kind.LoopRoom)) {
                var pickable = LoopCandidates(dungeon);
                if (PreferDoorForTest) { // test harness: a door that spawns a lock, to watch it get sealed
                    var picky = pickable.Where(td => td.door.UsedDoorPrefabInstance != null &&
                        td.door.UsedDoorPrefabInstance.GetComponentsInChildren<SpawnSyncedObject>(true).Any(o =>
                            o.spawnPrefab != null && o.spawnPrefab.GetComponentInChildren<DoorLock>(true) != null)).ToList();
                    Plugin.Log.LogInfo($"test: {picky.Count} of {pickable.Count} Loop Room candidates have a spawned door");
                    if (picky.Count > 0) pickable = picky;
                }
                if (pickable.Count == 0) Plugin.Log.LogInfo("no room fits a Loop Room today");
                else {
                    var (room, door) = pickable[rng.Next(pickable.Count)];
                    LoopRoom.Build(room, door, dungeon, seed);
                }
            }

            if (Today.Contains(Kind.LongWayBack)) {
                var loop = LoopRoom.Instance != null ? LoopRoom.Instance.Real : null;
                var hallSpots = HallCandidates(dungeon).Where(h => loop == null || (h.a.ConnectedDoorway.Tile != loop && h.b.ConnectedDoorway.Tile != loop)).ToList();
                if (hallSpots.Count == 0) Plugin.Log.LogInfo("no hallway fits a Long Way Back today");
                else {
                    // straight halls first
                    var preferStraight = hallSpots.Where(h => LongWayBack.PairShape(h.room, h.a, h.b, out var c) == null && c).ToList();
                    if (preferStraight.Count > 0) hallSpots = preferStraight;
                    var (room, a, b) = hallSpots[rng.Next(hallSpots.Count)];
                    LongWayBack.Build(room, a, b, dungeon, seed);
                }
            }

            var taken = new HashSet<Tile>();
            if (LoopRoom.Instance != null) taken.Add(LoopRoom.Instance.Real);
            if (LongWayBack.Instance != null) taken.Add(LongWayBack.Instance.Real);
            if (Today.Contains(Kind.DriftRoom)) {
                var rooms = RoomCandidates(dungeon, taken);
                if (rooms.Count == 0) Plugin.Log.LogInfo("no room fits a Drift Room today");
                else taken.Add(DriftRoom.Build(rooms[rng.Next(rooms.Count)], dungeon).Real);
            }

            if (Today.Contains(Kind.ShyLights)) {
                var rooms = RoomCandidates(dungeon, taken).Where(t => ShyLights.LampRoots(t).Count > 0).ToList();
                if (rooms.Count == 0) Plugin.Log.LogInfo("no room fits Shy Lights today");
                else ShyLights.Build(rooms[rng.Next(rooms.Count)], dungeon);
            }
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingLevel))]
    internal static class FinishGeneratingLevelPatch {
        private static void Postfix(RoundManager __instance) => __instance.StartCoroutine(Later());

        private static System.Collections.IEnumerator Later() {
            yield return null; // let level generation settle first
            try {
                Day.OnLevelReady();
            } catch (Exception e) {
                Plugin.Log.LogError("setting up today's anomalies failed: " + e);
            }
        }
    }
}
