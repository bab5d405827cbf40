using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Anomalies
{
    // Primitives the anomalies share.
    internal static class PocketKit
    {
        // HD TAA keeps per-camera history. A teleport moves the camera farther
        // than reprojection can follow and the view smears; marking the
        // camera's next frame as its first drops that history (reflection).
        static readonly PropertyInfo FirstFrame
            = typeof(HDCamera).GetProperty("isFirstFrame", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);

        internal static void Teleport(PlayerControllerB p, Vector3 pos, float yaw)
        {
            p.TeleportPlayer(pos, true, yaw); // withRotation: other players read rotationY
            try { FirstFrame.SetValue(HDCamera.GetOrCreate(p.gameplayCamera, 0), true); }
            catch (System.Exception e) { Plugin.Log.LogWarning("camera history reset failed: " + e.Message); }
            Net.SendSnap(p, pos, yaw);
        }

        // Generous visibility test for seams: the whole door arch, both wall
        // legs and a little margin, one wide panning sweep.
        internal static bool OutOfView(Camera cam, Vector3 door, Vector3 right)
        {
            float half = cam.fieldOfView * 0.5f;
            float hFov = Mathf.Atan(Mathf.Tan(half * Mathf.Deg2Rad) * cam.aspect) * Mathf.Rad2Deg;
            float limit = Mathf.Max(half, hFov) + 20f;
            Vector3 eye = cam.transform.position, fwd = cam.transform.forward;
            Vector3[] offsets = { new Vector3(0f, 1.2f, 0f), new Vector3(0f, 0.1f, 0f), new Vector3(0f, 2.4f, 0f) };
            foreach (Vector3 o in offsets)
                foreach (float side in new[] { -1f, 0f, 1f })
                    if (Vector3.Angle(fwd, door + o + right * (0.9f * side) - eye) < limit) return false;
            return true;
        }

        // The game's room culler tracks renderers, lights and reflection probes
        // per tile. Copies of the ones it lists for this tile are switched on.
        internal static void FixCulledState(Cloner.Copy c, Tile tile)
        {
            var cull = StartOfRound.Instance != null ? StartOfRound.Instance.occlusionCuller : null;
            if (cull == null) return;
            var tr = Traverse.Create(cull);
            var renderers = tr.Field("tileRenderers").GetValue<Dictionary<Tile, List<Renderer>>>();
            var lights = tr.Field("lightSources").GetValue<Dictionary<Tile, List<Light>>>();
            var probes = tr.Field("reflectionProbes").GetValue<Dictionary<Tile, List<ReflectionProbe>>>();
            if (renderers != null && renderers.TryGetValue(tile, out var rs))
            {
                var keep = new HashSet<Renderer>(rs);
                for (int i = 0; i < c.RealR.Length && i < c.CopyR.Length; i++)
                    if (c.CopyR[i] != null && keep.Contains(c.RealR[i])) c.CopyR[i].enabled = true;
            }
            if (lights != null && lights.TryGetValue(tile, out var ls))
            {
                var keep = new HashSet<Light>(ls);
                for (int i = 0; i < c.RealL.Length && i < c.CopyL.Length; i++)
                    if (c.CopyL[i] != null && keep.Contains(c.RealL[i])) c.CopyL[i].enabled = true;
            }
            if (probes != null && probes.TryGetValue(tile, out var ps))
            {
                var keep = new HashSet<ReflectionProbe>(ps);
                for (int i = 0; i < c.RealP.Length && i < c.CopyP.Length; i++)
                    if (c.CopyP[i] != null && keep.Contains(c.RealP[i])) c.CopyP[i].enabled = true;
            }
        }

        // Animators under the tile's objects tagged "PoweredLight".
        internal static HashSet<Animator> PoweredLightAnimators(Tile tile)
        {
            var set = new HashSet<Animator>();
            foreach (var t in tile.GetComponentsInChildren<Transform>(true))
                if (t.CompareTag("PoweredLight"))
                {
                    var a = t.GetComponentInChildren<Animator>(true);
                    if (a != null) set.Add(a);
                }
            return set;
        }

        // Light pairs of a cloned tile: the real animators the game drives and
        // their copies, where the real one is active and has an "on" bool.
        internal static void CollectLights(Cloner.Copy c, List<(Animator real, Animator copy)> into)
        {
            foreach (var pair in c.Animators)
                if (pair.copy != null && pair.real != null && pair.real.isActiveAndEnabled
                    && pair.real.parameters.Any(p => p.name == "on")) into.Add(pair);
        }

        // On/off and animation state, painted straight across.
        internal static void SnapLights(List<(Animator real, Animator copy)> lights)
        {
            foreach (var (real, copy) in lights)
            {
                if (real == null || copy == null || !copy.isActiveAndEnabled) continue;
                copy.SetBool("on", real.GetBool("on"));
                for (int layer = 0; layer < real.layerCount && layer < copy.layerCount; layer++)
                {
                    var st = real.GetCurrentAnimatorStateInfo(layer);
                    copy.Play(st.fullPathHash, layer, st.normalizedTime);
                }
                copy.Update(0f);
            }
        }

        // Only the power bool is copied across.
        internal static void MirrorLights(List<(Animator real, Animator copy)> lights)
        {
            foreach (var (real, copy) in lights)
                if (real != null && copy != null && copy.isActiveAndEnabled)
                    copy.SetBool("on", real.GetBool("on"));
        }

        // Point the room culler at the proxy while on; when off, release it
        // only if it still points at this proxy.
        internal static void SetCuller(Transform proxy, bool on)
        {
            var cull = StartOfRound.Instance != null ? StartOfRound.Instance.occlusionCuller : null;
            if (cull == null || proxy == null) return;
            if (on) cull.TargetOverride = proxy;
            else if (cull.TargetOverride == proxy) cull.TargetOverride = null;
        }

        // A copy of the doorway's first blocker prefab, placed through the
        // given mapping and turn.
        internal static GameObject SealDoorway(Doorway real, Transform parent, System.Func<Vector3, Vector3> place, Quaternion turn)
        {
            GameObject prefab = null;
            foreach (var w in real.BlockerPrefabWeights)
                if (w != null && w.GameObject != null) { prefab = w.GameObject; break; }
            if (prefab == null) return null;
            var dt = real.transform;
            var pos = place(dt.TransformPoint(real.BlockerPrefabPositionOffset));
            var rot = turn * (real.AvoidRotatingBlockerPrefab
                ? Quaternion.Euler(real.BlockerPrefabRotationOffset)
                : dt.rotation * Quaternion.Euler(real.BlockerPrefabRotationOffset));
            var c = Cloner.Make(prefab, parent, pos, rot);
            c.Root.name = "Seal " + real.name;
            return c.Root;
        }
    }
}
