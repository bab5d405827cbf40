/*
 * Replays a recorded crewmate without any networking. Make clones his player model and removes the
 * clone's colliders and audio sources. It builds a table from cloned transforms to recorded bone
 * indices and poses the first frame. If that first pose fails, Make destroys the object and
 * returns null. After that, each LateUpdate moves the play time T, either behind the clock by Lag
 * or forward by the frame time. It poses the root and bones by interpolating two tape samples,
 * shows a clone of the held item, and plays the footsteps recorded in the time just covered. An
 * optional MapPos moves both the position and the facing. Seen and Visible give frustum and
 * line-of-sight tests.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Anomalies
{
    // A recorded crewmate played back: a visual copy of his player model posed
    // from a Tape, with the item he held and his footsteps. Nothing networked.
    internal class Puppet : MonoBehaviour
    {
        internal Tape Tape;
        internal float T;           // current pose, recorded game time
        internal bool ShadowOnly;   // casts shadow only
        /// <summary>
        /// Maps a recorded world position to the place where it is shown; when null, the puppet
        /// appears where he really was.
        /// </summary>
        internal Func<Vector3, Vector3> MapPos;
        /// <summary>
        /// Null while playing. Pose sets it to "tape" when T leaves the recording, and any non-null
        /// value stops LateUpdate, leaving the last pose standing.
        /// </summary>
        internal string Ended;

        Cloner.Copy copy;
        Transform root;
        int[] map;                  // copy bone -> actor bone (-1: via root)
        /// <summary>
        /// Held-item clones keyed by tape item index. A null value is cached too, so an item that
        /// is gone is not looked up again.
        /// </summary>
        Dictionary<int, GameObject> items = new Dictionary<int, GameObject>();
        AudioSource audioSrc;
        GameObject shownItem;
        List<(int, bool)> steps = new List<(int, bool)>();
        /// <summary>
        /// Index of the last footstep clip, so the same clip is not picked twice in a row.
        /// </summary>
        int lastClip = -1;

        /// <summary>
        /// When Lag is 0 or more, T is set to Time.time minus Lag. For example, with Lag 30 at time
        /// 100 the puppet shows where he was at 70.
        /// </summary>
        internal float Lag = -1f;   // < 0: play on from T
        internal bool Footsteps = true;

        internal Transform Root { get { return root; } }
        internal Vector3 Chest
        {
            // One point three metres above the root; before Build it falls back to this object's
            // own position.
            get { return root != null ? root.position + Vector3.up * 1.3f : transform.position; }
        }

        internal static Puppet Make(Tape tape, float t, bool shadowOnly, Func<Vector3, Vector3> mapPos = null, string name = "Puppet")
        {
            if (tape == null || tape.Model == null) return null;
            var go = new GameObject("Anomalies." + name + " " + tape.Player.playerUsername);
            var p = go.AddComponent<Puppet>();
            p.Tape = tape;
            p.T = t;
            p.ShadowOnly = shadowOnly;
            p.MapPos = mapPos;
            p.Build();
            // Pose fails when T lies outside the recording, so callers get null instead of a
            // puppet that never moves.
            if (!p.Pose()) { Destroy(go); return null; }
            return p;
        }

        void Build()
        {
            var src = Tape.Model;
            copy = Cloner.Make(src.gameObject, transform, src.position, src.rotation);
            root = copy.Root.transform;

            // Entry 0 is the clone's root, posed from RootPos and RootRot. Any negative entry is
            // skipped in Pose and keeps the clone's own local pose.
            map = new int[copy.CopyT.Length];
            for (int i = 0; i < map.Length; i++)
                map[i] = i == 0 ? -1 : Tape.IndexOf(copy.RealT[i]);

            // The copy is decoration: no colliders, no audio of its own, no lights.
            foreach (var col in copy.Root.GetComponentsInChildren<Collider>(true)) Destroy(col);
            // The footstep source is added later in MakeAudio, after this pass, so it is not
            // removed here.
            foreach (var a in copy.Root.GetComponentsInChildren<AudioSource>(true)) Destroy(a);
            foreach (var l in copy.Root.GetComponentsInChildren<Light>(true)) l.enabled = false;

            // His body models; their copies are switched on.
            var hid = new HashSet<Renderer>();
            var player = Tape.Player;
            // The clone's copies of the body and LOD renderers are switched on below, whatever
            // state the real ones are in.
            foreach (var r in new[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2 })
                for (int i = 0; i < copy.RealR.Length; i++)
                    if (r != null && copy.RealR[i] == r) hid.Add(copy.CopyR[i]);

            // His first-person rig (the arms mesh, anything under the gameplay
            // camera or the arms metarig) stays hidden on the copy.
            var fpRig = new HashSet<Renderer>();
            for (int i = 0; i < copy.RealR.Length && i < copy.CopyR.Length; i++)
            {
                var r = copy.RealR[i];
                // A null real renderer is skipped. The arms mesh goes straight into the hidden
                // set.
                if (r == null || r == player.thisPlayerModelArms) { if (r != null) fpRig.Add(copy.CopyR[i]); continue; }
                if ((player.gameplayCamera != null && r.transform.IsChildOf(player.gameplayCamera.transform))
                    || (player.playerModelArmsMetarig != null && r.transform.IsChildOf(player.playerModelArmsMetarig)))
                    fpRig.Add(copy.CopyR[i]);
            }

            foreach (var r in copy.CopyR)
            {
                if (r == null) continue;
                if (ShadowOnly) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                if (fpRig.Contains(r))
                {
                    r.enabled = false;
                    continue;
                }
                // Body copies are enabled and cast normal shadows, unless the puppet is
                // shadow-only.
                if (hid.Contains(r)) r.enabled = true;
                if (ShadowOnly) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                else if (hid.Contains(r)) r.shadowCastingMode = ShadowCastingMode.On;
                var smr = r as SkinnedMeshRenderer;
                // Bones are moved by script, so bounds must be recomputed every frame or the mesh
                // could be culled while on screen.
                if (smr != null) smr.updateWhenOffscreen = true;
            }

            // A shadow-only puppet gets no audio source, so PlaySteps never runs for it.
            if (!ShadowOnly) audioSrc = MakeAudio(player.movementAudio);
            // Activated last, after stripping colliders and audio and setting up the renderers.
            copy.Root.SetActive(true);
        }

        AudioSource MakeAudio(AudioSource like)
        {
            // Same mixer group, rolloff and curves as the player's own source,
            // so the walk fades over the distance his does.
            var a = root.gameObject.AddComponent<AudioSource>();
            a.playOnAwake = false;
            a.spatialBlend = 1f;
            if (like != null)
            {
                a.outputAudioMixerGroup = like.outputAudioMixerGroup;
                a.rolloffMode = like.rolloffMode;
                a.minDistance = like.minDistance;
                a.maxDistance = like.maxDistance;
                a.dopplerLevel = like.dopplerLevel;
                a.spread = like.spread;
                if (like.rolloffMode == AudioRolloffMode.Custom)
                    a.SetCustomCurve(AudioSourceCurveType.CustomRolloff, like.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            else { a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = 2f; a.maxDistance = 30f; }
            return a;
        }

        void LateUpdate()
        {
            if (Ended != null) return;
            float t0 = T;
            if (Lag >= 0f) T = Time.time - Lag; else T += Time.deltaTime;
            // The puppet is not destroyed here; it freezes at its last pose, and Ended tells the
            // owner why.
            if (!Pose()) { Ended = "tape"; return; }
            // Steps play only when T moved forward, so a backward jump under Lag plays nothing and
            // does not replay old steps.
            if (Footsteps && audioSrc != null && T > t0) PlaySteps(t0, T);
        }

        bool Pose()
        {
            // Span gives the two samples around T and the blend fraction f between them.
            if (Tape.Model == null || !Tape.Span(T, out int i0, out int i1, out float f)) return false;
            Vector3 p = Tape.RootPos(i0, i1, f);
            Quaternion rr = Tape.RootRot(i0, i1, f);
            if (MapPos != null)
            {
                // Turn his facing along with the mapping.
                var d = MapPos(p + rr * Vector3.forward) - MapPos(p);
                var o = MapPos(p);
                // A mapping that collapses the step to nearly zero keeps the recorded facing.
                if (d.sqrMagnitude > 1e-6f) rr = Quaternion.FromToRotation(rr * Vector3.forward, d) * rr;
                p = o;
            }
            root.SetPositionAndRotation(p, rr);
            var cb = copy.CopyT;
            // Index 0 is the root, already placed above.
            for (int i = 1; i < cb.Length; i++)
            {
                int a = map[i];
                if (a < 0 || cb[i] == null) continue;
                cb[i].localPosition = Tape.BoneLP(i0, i1, f, a);
                cb[i].localRotation = Tape.BoneLR(i0, i1, f, a);
            }
            ShowItem(i0, i1, f, p, rr);
            return true;
        }

        // One clone per recorded held item, shown while held and placed by
        // the recorded offset from the root.
        void ShowItem(int i0, int i1, float f, Vector3 rp, Quaternion rr)
        {
            // The held item is read from the earlier sample only, so a switch takes effect once T
            // passes the sample where it changed.
            int id = Tape.Item(i0);
            GameObject go = null;
            // A negative or out-of-range id means nothing is held, so go stays null and the shown
            // item is hidden.
            if (id >= 0 && id < Tape.Items.Count && !items.TryGetValue(id, out go))
            {
                var it = Tape.Items[id];
                if (it != null)
                {
                    var c = Cloner.Make(it.gameObject, transform, it.transform.position, it.transform.rotation);
                    foreach (var col in c.Root.GetComponentsInChildren<Collider>(true)) Destroy(col);
                    foreach (var a in c.Root.GetComponentsInChildren<AudioSource>(true)) Destroy(a);
                    foreach (var r in c.Root.GetComponentsInChildren<Renderer>(true))
                    {
                        if (ShadowOnly) r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                    }
                    c.Root.name = "Held " + it.itemProperties?.itemName;
                    go = c.Root;
                }
                items[id] = go;
            }
            if (shownItem != go)
            {
                if (shownItem != null) shownItem.SetActive(false);
                // The assignment and the null test happen together; a null go leaves nothing
                // active.
                if ((shownItem = go) != null) shownItem.SetActive(true);
            }
            if (shownItem == null) return;
            Tape.ItemPose(i0, i1, f, out var lp, out var lr);
            // The recorded offset is turned by the root rotation, so a mapped or turned root
            // carries the item with it.
            shownItem.transform.SetPositionAndRotation(rp + rr * lp, rr * lr);
        }

        void PlaySteps(float t0, float t1)
        {
            steps.Clear();
            // Tape.Steps fills the reused buffer with pairs of footstep surface index and
            // left-foot flag for the steps between t0 and t1.
            Tape.Steps(t0, t1, steps);
            var sor = StartOfRound.Instance;
            if (sor == null || sor.footstepSurfaces == null) return;
            foreach (var (surface, left) in steps)
            {
                if (surface < 0 || surface >= sor.footstepSurfaces.Length) continue;
                var clips = sor.footstepSurfaces[surface].clips;
                if (clips == null || clips.Length == 0) continue;
                int k = UnityEngine.Random.Range(0, clips.Length);
                // With a single clip, (k + 1) % 1 is 0 again, so it simply repeats.
                if (k == lastClip) k = (k + 1) % clips.Length;
                lastClip = k;
                audioSrc.pitch = UnityEngine.Random.Range(0.93f, 1.07f);
                // Steps flagged left play at 0.9 volume, the others at 0.6; the pitch set just
                // before makes each one vary slightly.
                audioSrc.PlayOneShot(clips[k], left ? 0.9f : 0.6f);
            }
        }

        /// <summary>
        /// Checks a 0.7 by 2 by 0.7 box centred one metre above the root against the frustum. Then
        /// it counts the puppet as seen if the line to chest height (1.3 m) or head height (1.9 m)
        /// is clear.
        /// </summary>
        internal bool Seen(Camera cam)
        {
            if (root == null) return false;
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            var b = new Bounds(root.position + Vector3.up * 1f, new Vector3(0.7f, 2f, 0.7f));
            if (!GeometryUtility.TestPlanesAABB(planes, b)) return false;
            return Visible(cam.transform.position, root.position + Vector3.up * 1.3f)
                || Visible(cam.transform.position, root.position + Vector3.up * 1.9f);
        }

        internal static bool Visible(Vector3 from, Vector3 to)
        {
            // Needs StartOfRound.Instance. Trigger colliders are ignored, so only solid colliders
            // and room geometry on the game's mask block the view.
            return !Physics.Linecast(from, to, StartOfRound.Instance.collidersAndRoomMask,
                QueryTriggerInteraction.Ignore);
        }
    }
}
