/*
 * Records one player's pose history as samples in time order and plays it back by interpolation.
 * Record appends a sample and trims old ones. Span binary-searches the two samples around a time,
 * and the RootPos, BoneLP, BoneLR, ItemPose and Steps readers blend between the indices Span
 * gives. Bone data is indexed by position in the bones array captured at construction, which
 * IndexOf exposes.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;

namespace Anomalies
{
    // One player's recording: where his root was, how every transform under his model was posed,
    // what he held and where, and how far he had walked, sample by sample on the game clock.
    internal class Tape
    {
        struct Sample
        {
            public float T, Walked;
            public Vector3 Pos;
            public Quaternion Rot;
            public Vector3[] LP;
            public Quaternion[] LR;
            public int Item, Surface;
            public Vector3 ItemLP;
            public Quaternion ItemLR;
        }

        internal const float StepLength = 0.8f;   // metres walked per footstep

        internal readonly PlayerControllerB Player;
        internal readonly Transform Model;
        internal readonly List<GrabbableObject> Items = new List<GrabbableObject>();
        readonly Transform[] bones;
        readonly List<Sample> samples = new List<Sample>();
        /// <summary>
        /// Running horizontal distance since the tape was made; trimming samples never lowers it,
        /// so Steps only uses the difference between two times.
        /// </summary>
        float walked;

        internal Tape(PlayerControllerB player)
        {
            Player = player;
            Model = player.transform;
            // Taken once, inactive children included; every sample's LP and LR arrays follow this
            // order, and transforms added later are never recorded.
            bones = Model.GetComponentsInChildren<Transform>(true);
        }

        /// <summary>
        /// Gives -1 for a transform that was not under the model when the tape was made.
        /// </summary>
        internal int IndexOf(Transform t) => Array.IndexOf(bones, t);

        internal float Start => samples.Count > 0 ? samples[0].T : float.MaxValue;

        // One sample now; samples older than keep seconds are let go.
        internal void Record(float keep)
        {
            var s = new Sample
            {
                T = Time.time, Pos = Model.position, Rot = Model.rotation, Item = -1,
                Surface = Player.currentFootstepSurfaceIndex,
                LP = new Vector3[bones.Length], LR = new Quaternion[bones.Length],
            };
            if (samples.Count > 0)
            {
                var d = s.Pos - samples[samples.Count - 1].Pos;
                d.y = 0;
                if (d.magnitude < 5f) walked += d.magnitude;   // a teleport is no walk
            }
            s.Walked = walked;
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null) { s.LP[i] = bones[i].localPosition; s.LR[i] = bones[i].localRotation; }
            var held = Player.currentlyHeldObjectServer;
            if (held != null)
            {
                // Items only grows, so an index stored in an older sample keeps pointing at the
                // same item.
                s.Item = Items.IndexOf(held);
                if (s.Item < 0) { Items.Add(held); s.Item = Items.Count - 1; }
                // Kept relative to the root, so the item follows when the pose is replayed at
                // another place or heading.
                var inv = Quaternion.Inverse(s.Rot);
                s.ItemLP = inv * (held.transform.position - s.Pos);
                s.ItemLR = inv * held.transform.rotation;
            }
            samples.Add(s);
            // Stops before the newest sample, so at least one sample always remains.
            int old = 0;
            while (old < samples.Count - 1 && samples[old].T < Time.time - keep) old++;
            samples.RemoveRange(0, old);
        }

        // The two samples around t and how far t lies between them; false outside the recording.
        internal bool Span(float t, out int i0, out int i1, out float f)
        {
            i0 = i1 = 0; f = 0;
            if (samples.Count == 0 || t < samples[0].T || t > samples[samples.Count - 1].T) return false;
            // Lower-bound search: lo ends at the first sample with T >= t. Example: times 0, 0.05
            // and 0.1 with t = 0.07 give i1 = 2, i0 = 1 and f = 0.4.
            int lo = 0, hi = samples.Count - 1;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                if (samples[mid].T < t) lo = mid + 1; else hi = mid;
            }
            i1 = lo;
            i0 = Math.Max(0, lo - 1);
            float span = samples[i1].T - samples[i0].T;
            // When t equals the first sample's time, both indices are 0 and the zero span gives f
            // = 0.
            f = span > 0 ? (t - samples[i0].T) / span : 0f;
            return true;
        }

        internal Vector3 RootPos(int i0, int i1, float f) => Vector3.Lerp(samples[i0].Pos, samples[i1].Pos, f);
        internal Quaternion RootRot(int i0, int i1, float f) => Quaternion.Slerp(samples[i0].Rot, samples[i1].Rot, f);
        internal Vector3 BoneLP(int i0, int i1, float f, int bone) => Vector3.Lerp(samples[i0].LP[bone], samples[i1].LP[bone], f);
        internal Quaternion BoneLR(int i0, int i1, float f, int bone) => Quaternion.Slerp(samples[i0].LR[bone], samples[i1].LR[bone], f);
        internal int Item(int i) => samples[i].Item;

        internal void ItemPose(int i0, int i1, float f, out Vector3 lp, out Quaternion lr)
        {
            lp = Vector3.Lerp(samples[i0].ItemLP, samples[i1].ItemLP, f);
            lr = Quaternion.Slerp(samples[i0].ItemLR, samples[i1].ItemLR, f);
        }

        // The footsteps taken in (t0, t1]: one every StepLength walked, feet taking turns.
        internal void Steps(float t0, float t1, List<(int surface, bool left)> into)
        {
            // Both ends must fall inside the recording, otherwise nothing is added.
            if (!Span(t0, out var a0, out var a1, out var fa) || !Span(t1, out var b0, out var b1, out var fb)) return;
            float w0 = Mathf.Lerp(samples[a0].Walked, samples[a1].Walked, fa);
            float w1 = Mathf.Lerp(samples[b0].Walked, samples[b1].Walked, fb);
            // One step lies at each multiple of StepLength after w0, up to and including w1.
            // Example: w0 = 1.0 and w1 = 2.5 give k = 2 and 3, at 1.6 m and 2.4 m; even k is the
            // left foot. Every step takes the surface of the sample at or just after t1.
            for (int k = Mathf.FloorToInt(w0 / StepLength) + 1; k * StepLength <= w1; k++)
                into.Add((samples[b1].Surface, k % 2 == 0));
        }
    }
}
