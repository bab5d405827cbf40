/*
 * Runs at most one vision for the local player at a time. Update ticks a running vision and, when
 * none runs, tries every five seconds the kinds whose threshold the insanity share has passed, in
 * random order, starting the first that Begin accepts. Each tick returns a reason to stop or null
 * to go on. End destroys whatever the vision made, clears Running and puts off the next try by 20
 * seconds. Echoes are Puppets built from Replay tapes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace Anomalies
{
    // Visions for the local player, one at a time, while he is controlled, alive and inside the
    // building. The more insane, the more kinds may start: phantom sounds above 35 %, false scrap
    // above 50 %, an echo above 60 %, phantoms above 85 %, each while its switch is on.
    internal class Visions : MonoBehaviour
    {
        internal static bool WantShadow;          // in a Shy Lights room: an echo shows as a shadow alone

        internal const string Sounds = "phantom sounds", Scrap = "false scrap", EchoKind = "echo", Phantoms = "phantom";
        static readonly (string kind, float above)[] Kinds = { (Sounds, 0.35f), (Scrap, 0.5f), (EchoKind, 0.6f), (Phantoms, 0.85f) };

        internal string Running;                  // the kind on now, or null
        internal PhantomSounds PhantomSounds;
        internal FalseScrap FalseScrap;
        internal Phantom Phantom;
        internal Puppet Echo;
        readonly HashSet<Tile> scrapRooms = new HashSet<Tile>();   // rooms that held a false scrap today
        Dungeon scrapDay;
        readonly System.Random rng = new System.Random();
        /// <summary>
        /// nextTry starts at 5, so no vision is tried in the first five seconds of game time;
        /// echoUnseen is -1 while the echo is in view or has not yet been seen.
        /// </summary>
        float nextTry = 5f, echoSince, echoUnseen = -1f;
        bool echoSeen;

        void Awake() => PhantomSounds = gameObject.AddComponent<PhantomSounds>();

        static bool On(string kind) => kind switch
        {
            Sounds => Plugin.PhantomSounds.Value,
            Scrap => Plugin.FalseScrap.Value,
            EchoKind => Plugin.Echo.Value,
            _ => Plugin.Phantoms.Value,
        };

        void Update()
        {
            var p = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Losing control, dying or leaving the building ends a running vision at once.
            if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory)
            {
                if (Running != null) End("player gone");
                return;
            }
            if (Running != null) { Tick(p); return; }
            if (Time.time < nextTry) return;
            nextTry = Time.time + 5f;
            // Insanity 30 of a maximum of 60 gives 0.5, which passes the 0.35 sounds threshold but
            // not the 0.5 scrap one, since the test is strictly greater.
            float share = p.maxInsanityLevel > 0 ? p.insanityLevel / p.maxInsanityLevel : 0f;
            // Shuffled so no kind is always tried first; when one kind's Begin fails, the next
            // kind still gets a chance in the same try.
            foreach (var (kind, _) in Kinds.Where(k => share > k.above && On(k.kind)).OrderBy(_ => UnityEngine.Random.value))
                if (Begin(kind, p))
                {
                    Running = kind;
                    Haunt.V($"{kind} starts ({share:P0} insane)");
                    // Phantom sounds have nothing to tick, so they end right away, which also sets
                    // the 20 s pause.
                    if (kind == Sounds) End("played");
                    return;
                }
        }

        bool Begin(string kind, PlayerControllerB p)
        {
            switch (kind)
            {
                case Sounds:
                    return PhantomSounds.TryOne(p);
                case Scrap:
                    var dungeon = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
                    // A newly generated dungeon clears the used rooms, so each room holds at most
                    // one false scrap per dungeon.
                    if (dungeon != scrapDay) { scrapRooms.Clear(); scrapDay = dungeon; }
                    var item = global::Anomalies.FalseScrap.PickItem(rng);
                    if (item == null || !global::Anomalies.FalseScrap.FindSpot(p, scrapRooms, out var floor, out var room)) return false;
                    scrapRooms.Add(room);
                    // rng.Next(20, 121) gives a whole number from 20 to 120 inclusive.
                    FalseScrap = global::Anomalies.FalseScrap.Make(item, floor, rng.Next(20, 121));
                    return true;
                case Phantoms:
                    var types = Phantom.Today();
                    if (types.Count == 0 || !Phantom.FindSpot(p, out var feet)) return false;
                    Phantom = Phantom.Make(types[rng.Next(types.Count)], feet, p.transform.position);
                    return Phantom != null;
                default:
                    Echo = MakeEcho(p);
                    echoSince = Time.time; echoUnseen = -1f; echoSeen = false;
                    return Echo != null;
            }
        }

        // In the Loop Room's pocket after two laps: yourself a lap ago, moved into your copy.
        // Elsewhere: a crewmate where he was 20 to 40 s ago.
        Puppet MakeEcho(PlayerControllerB p)
        {
            var loop = LoopRoom.Instance;
            if (loop != null && loop.State == LoopRoom.Phase.InPocket && loop.Laps >= 2 && Replay.Of(p) != null)
            {
                var starts = loop.LapStarts;
                // The lag is the length of the last full lap: the gap between the two newest lap
                // starts.
                float lap = starts[starts.Count - 1] - starts[starts.Count - 2];
                Func<Vector3, Vector3> other = x => loop.PocketSide(x) > 0 ? loop.ToA1(loop.FromA2(x)) : loop.ToA2(loop.FromA1(x));
                // Replays the player's own tape from one lap ago, with each point passed through
                // other.
                var self = Puppet.Make(Replay.Of(p), Time.time - lap, WantShadow, other, "Echo");
                if (self != null) self.Lag = lap;
                return self;
            }
            float lag = UnityEngine.Random.Range(20f, 40f);
            foreach (var o in StartOfRound.Instance.allPlayerScripts.OrderBy(_ => UnityEngine.Random.value))
            {
                var tape = Replay.Of(o);
                // Skips the local player, players without a tape, and tapes that do not reach lag
                // seconds back; an empty tape's Start is float.MaxValue, so it is skipped too.
                if (o == p || tape == null || tape.Start > Time.time - lag) continue;
                var echo = Puppet.Make(tape, Time.time - lag, WantShadow, null, "Echo");
                if (echo == null) continue;
                echo.Lag = lag;
                return echo;
            }
            return null;
        }

        void Tick(PlayerControllerB p)
        {
            string why;
            switch (Running)
            {
                case Scrap: why = FalseScrap == null ? "gone" : FalseScrap.Tick(p); break;
                case Phantoms: why = Phantom == null ? "gone" : Phantom.Tick(p); break;
                default: why = EchoTick(p); break;
            }
            if (why != null) End(why);
        }

        string EchoTick(PlayerControllerB p)
        {
            if (Echo == null || Echo.Ended != null) return Echo != null ? Echo.Ended : "gone";
            // An echo lasts at most 20 seconds from its start.
            if (Time.time - echoSince > 20f) return "time";
            // Once seen, the echo ends after more than one second out of view; looking back resets
            // the timer. An echo never seen can only time out.
            if (Echo.Seen(p.gameplayCamera)) { echoSeen = true; echoUnseen = -1f; }
            else if (echoSeen && echoUnseen < 0f) echoUnseen = Time.time;
            else if (echoSeen && Time.time - echoUnseen > 1f) return "looked away";
            return null;
        }

        void End(string why)
        {
            Haunt.V($"{Running} ends: {why}");
            if (FalseScrap != null) Destroy(FalseScrap.gameObject);
            if (Phantom != null) Destroy(Phantom.gameObject);
            if (Echo != null) Destroy(Echo.gameObject);
            FalseScrap = null; Phantom = null; Echo = null;
            Running = null;
            // Every end, including the player leaving, holds off the next start by 20 seconds.
            nextTry = Time.time + 20f;
        }
    }
}
