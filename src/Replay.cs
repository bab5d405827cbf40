/*
 * Samples each controlled, living player into a Tape at most once per 1/Rate seconds of game time,
 * and each Tape drops samples older than Keep seconds. Other code reads a player's recording
 * through Of, which gives null for a null player or one never recorded.
 */
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace Anomalies
{
    // Keeps a Tape of every controlled, living player: 20 samples a second, the last two minutes.
    internal class Replay : MonoBehaviour
    {
        internal const float Rate = 20f, Keep = 120f;
        static readonly Dictionary<PlayerControllerB, Tape> tapes = new Dictionary<PlayerControllerB, Tape>();
        float next;

        internal static Tape Of(PlayerControllerB p) => p != null && tapes.TryGetValue(p, out var t) ? t : null;

        void Update()
        {
            var sor = StartOfRound.Instance;
            if (sor == null || Time.time < next) return;
            next = Time.time + 1f / Rate;
            // Destroyed players compare equal to null under Unity's overloaded ==, so their tapes
            // are dropped here before new samples are taken.
            foreach (var gone in tapes.Keys.Where(k => k == null).ToList()) tapes.Remove(gone);
            foreach (var p in sor.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
                if (!tapes.TryGetValue(p, out var tape)) tapes[p] = tape = new Tape(p);
                tape.Record(Keep);
            }
        }
    }
}
