/*
 * Plays one player sounds that nobody made, one kind per TryOne call: their own steps going on
 * after they stop, steps coming up behind them, a door closing in a neighbouring room, or a held
 * walkie clicking on and off. The kinds are tried in random order until one can play, or only the
 * one named in Only is tried. Steps after a stop do not play at once. TryOne only arms
 * StepsPending, and Update then watches the local player's speed each frame and plays them at the
 * next real stop within 30 s.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace Anomalies;

// Sounds that never happened, heard by one player: their own steps going on after they stop,
// steps coming up behind them, a door slamming a room or two away, their walkie clicking on.

internal class PhantomSounds : MonoBehaviour {
    /// <summary>
    /// Raised only through Done, so steps that were armed but expired never count.
    /// </summary>
    internal int Played;
    internal string Last = "";
    internal bool StepsPending;
    /// <summary>
    /// movingFor holds the seconds spent walking since the last stop; pendingSince is when the
    /// steps were armed.
    /// </summary>
    float pendingSince, movingFor;
    Vector3 lastPos;
    internal static string Only; // null = any; 'steps' | 'behind' | 'door' | 'walkie'

    /// <summary>
    /// Returns true when a sound played or steps were armed, and false only when no kind tried had
    /// anything to work with.
    /// </summary>
    internal bool TryOne(PlayerControllerB p) {
        var order = new List<string> { "steps", "behind", "door", "walkie" }.OrderBy(_ => UnityEngine.Random.value).ToList();
        if (Only != null) {
            order = new List<string> { Only };
        }

        foreach (var which in order) {
            switch (which) {
                case "steps":
                    StepsPending = true; // your own, once you have actually stopped
                    pendingSince = Time.time;
                    Haunt.V("phantom sound: your steps, after you stop");
                    return true; // it is decided; the landing happens when you stop
                case "behind":
                    if (Behind(p)) return Done("steps behind you");
                    break;
                case "door":
                    if (Door(p)) return Done("a door slams next door");
                    break;
                case "walkie":
                    if (Walkie(p)) return Done("your walkie clicks on");
                    break;
            }
        }

        return false;
    }

    bool Done(string what) {
        Last = what;
        Played++;
        Haunt.V($"phantom sound: {what}");
        return true;
    }

    void Update() {
        var me = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (me == null) {
            return;
        }

        var delta = me.transform.position - lastPos;
        delta.y = 0;
        // Horizontal speed from this frame's movement; a frame of zero length reads as standing
        // still.
        var speed = Time.deltaTime > 0 ? delta.magnitude / Time.deltaTime : 0f;
        lastPos = me.transform.position;
        // How long they were really walking before the stop.
        if (speed > 1.5f && speed < 15f) movingFor += Time.deltaTime;

        if (!StepsPending) {
            // With nothing armed, any near stop resets the walking time, so only walking since the
            // last stop counts.
            if (speed < 0.2f) movingFor = 0f;
            return;
        }

        // Armed steps are dropped after 30 s, or at once if the player dies or is no longer
        // controlled.
        if (me.isPlayerDead || !me.isPlayerControlled || Time.time - pendingSince > 30f) {
            StepsPending = false;
            return;
        }

        // Stopped, standing on the ground, and actually moving just now: steps that go on.
        if (speed < 0.3f && movingFor > 0.8f && me.thisController.isGrounded) {
            StepsPending = false;
            movingFor = 0f;
            StartCoroutine(TwoSteps(me));
        } else if (speed < 0.3f && movingFor > 0.8f) {
            Haunt.V($"steps: stopped but not grounded ({speed:F2} m/s)");
            movingFor = 0f;
        } else if (speed < 0.3f) {
            movingFor = 0f;
        }
    }

    // A step just ahead of them, then one more, on their own footstep sounds, so it is their
    // footfall on their floor rather than a track playing.
    IEnumerator TwoSteps(PlayerControllerB p) {
        // The surface is read once, at the start, and both steps use it.
        var clips = Clips(p.currentFootstepSurfaceIndex);
        if (clips == null) {
            Haunt.V("steps: no footstep clips");
            yield break;
        }

        // Counted before the sound starts, and only when clips exist.
        Done("your steps carry on after you stop");
        yield return new WaitForSeconds(0.38f);
        var fwd = p.transform.forward;
        for (var i = 0; i < 2; i++) {
            // Steps land 0.5 m and then 1.1 m ahead of where the player stands at each step, along
            // the facing read before the loop, 0.42 s apart.
            Haunt.OneShot(p.transform.position + fwd * (0.5f + 0.6f * i), clips[UnityEngine.Random.Range(0, clips.Length)], 0.65f, 15f);
            yield return new WaitForSeconds(0.42f);
        }
    }

    // What this player walks on, in their own footstep sounds.
    static AudioClip[] Clips(int surface) {
        var sor = StartOfRound.Instance;
        if (sor == null || sor.footstepSurfaces == null || sor.footstepSurfaces.Length == 0) {
            return null;
        }

        // An unknown surface index falls back to the first surface, and so do empty clips on a
        // known one.
        if (surface < 0 || surface >= sor.footstepSurfaces.Length) surface = 0;
        var found = sor.footstepSurfaces[surface].clips;
        return found != null && found.Length != 0 ? found : sor.footstepSurfaces[0].clips;
    }

    // Footsteps behind them, coming closer; only if no wall is in the way.
    bool Behind(PlayerControllerB p) {
        var back = -p.transform.forward;
        back.y = 0;
        back.Normalize();
        // Any wall within 6.5 m behind, cast from 1 m up, rules this sound out.
        if (Physics.Raycast(p.transform.position + Vector3.up * 1f, back, 6.5f, Haunt.Mask, QueryTriggerInteraction.Ignore)) return false;
        var clips = Clips(p.currentFootstepSurfaceIndex);
        if (clips == null) return false;
        StartCoroutine(Walk(p, back, clips));
        return true;
    }

    IEnumerator Walk(PlayerControllerB p, Vector3 back, AudioClip[] clips) {
        var start = p.transform.position;
        for (var i = 0; i < 5; i++) {
            // Five steps from 6 m down to 3.6 m behind the spot where it began, each 0.6 m closer
            // and 0.45 s after the last; they do not follow a moving player.
            Haunt.OneShot(start + back * (6f - i * 0.6f), clips[UnityEngine.Random.Range(0, clips.Length)], 0.6f, 15f);
            yield return new WaitForSeconds(0.45f);
        }
    }

    // The door proper, on the game's own close sound.
    bool Door(PlayerControllerB p) {
        var sr = SoundManager.Instance;
        if (sr == null) return false;
        var tile = Haunt.TileAt(p.transform.position);
        if (tile == null) return false;
        var cam = p.gameplayCamera;
        // A doorway of a neighbouring room, other than the one back to this room: six to thirty
        // metres away and out of their sight.
        foreach (var d in tile.UsedDoorways.Where(x => x != null && x.ConnectedDoorway != null).OrderBy(_ => UnityEngine.Random.value)) {
            var other = d.ConnectedDoorway.Tile;
            // A doorway of the neighbour other than the one back toward the player, or the room's
            // centre if it has none.
            var spot = other.UsedDoorways.Where(x => x != null && x != d.ConnectedDoorway).OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
            var on = (spot != null ? spot.transform.position : other.Bounds.center) + Vector3.up * 1f;
            var dist = Vector3.Distance(on, p.transform.position);
            // Too close, too far or in sight, and the next neighbour is tried.
            if (dist < 6f || dist > 30f || Haunt.InSight(cam, on, 1f)) continue;
            // Steel or wood, half and half; steel when the other has no sounds.
            var clips = UnityEngine.Random.value < 0.5f ? sr.steelDoorCloseSFX : sr.woodDoorCloseSFX;
            if (clips == null || clips.Length == 0) clips = sr.steelDoorCloseSFX;
            if (clips == null || clips.Length == 0) return false;
            Haunt.OneShot(on, clips[UnityEngine.Random.Range(0, clips.Length)], 1f, 35f);
            return true;
        }

        return false;
    }

    // A speaker clicking on, in their hands.
    bool Walkie(PlayerControllerB p) {
        // Only a walkie the player is holding and using.
        if (!(p.currentlyHeldObjectServer is WalkieTalkie w) || !w.isBeingUsed || w.thisAudio == null) return false;
        if (w.startTransmissionSFX == null || w.startTransmissionSFX.Length == 0) return false;
        StartCoroutine(Click(w));
        return true;
    }

    IEnumerator Click(WalkieTalkie w) {
        w.thisAudio.PlayOneShot(w.startTransmissionSFX[UnityEngine.Random.Range(0, w.startTransmissionSFX.Length)], 0.8f);
        // A moment later it clicks off again.
        yield return new WaitForSeconds(1.4f);
        // The walkie may be gone or have lost its sounds during the 1.4 s wait; then the click off
        // is skipped.
        if (w != null && w.thisAudio != null && w.stopTransmissionSFX != null && w.stopTransmissionSFX.Length != 0) {
            w.thisAudio.PlayOneShot(w.stopTransmissionSFX[UnityEngine.Random.Range(0, w.stopTransmissionSFX.Length)], 0.8f);
        }
    }
}
