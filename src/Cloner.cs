#nullable enable
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Anomalies {
    // makes the copy of a tile: a prefab instance that never wakes up (it stays under an inactive holder while the
    // pieces it doesn't need are stripped off), so nothing on it registers with the round.
    internal static class Cloner {
        private static readonly HashSet<string> KeepScripts = new() {
            typeof(UnityEngine.Rendering.HighDefinition.HDAdditionalLightData).FullName!,
            typeof(UnityEngine.Rendering.HighDefinition.HDAdditionalReflectionData).FullName!,
            typeof(UnityEngine.Rendering.HighDefinition.DecalProjector).FullName!,
            typeof(UnityEngine.Rendering.Volume).FullName!,
            typeof(UnityEngine.Rendering.LensFlareComponentSRP).FullName!,
            typeof(UnityEngine.Rendering.HighDefinition.LocalVolumetricFog).FullName!,
            typeof(AudioReverbTrigger).FullName!,
        };

        // tags that would register this object with the round if they survived on the copy; they are cleared to Untagged
        private static readonly HashSet<string> UntagThese = new() {
            "AINode", "CaveNode", "OutsideAINode", "PoweredLight", "EnemySpawn", "MapPropsContainer"
        };

        internal sealed class Copy {
            public GameObject Root = null!;
            public Transform[] RealT = null!;
            public Transform[] CopyT = null!;
            public Renderer[] RealR = null!;
            public Renderer[] CopyR = null!;
            public Light[] RealL = null!;
            public Light[] CopyL = null!;
            public ReflectionProbe[] RealP = null!;
            public ReflectionProbe[] CopyP = null!;
            public readonly List<(Animator real, Animator copy)> Animators = new();
            public Transform? Find(Transform real) {
                for (var i = 0; i < RealT.Length; i++) if (RealT[i] == real) return CopyT[i];
                return null;
            }
        }

        // keepAnimators: the animators to leave running on the copy, paired with the real ones they mirror
        internal static Copy Make(GameObject src, Transform parent, Vector3 pos, Quaternion rot, HashSet<Animator>? keepAnimators = null) {
            var holder = new GameObject("Anomalies.CloneHolder");
            holder.SetActive(false);
            holder.transform.SetParent(parent, false);
            var go = Object.Instantiate(src, pos, rot, holder.transform);
            go.name = src.name + " (anomaly)";
            var k = new Copy {
                Root = go,
                RealT = src.GetComponentsInChildren<Transform>(true), CopyT = go.GetComponentsInChildren<Transform>(true),
                RealR = src.GetComponentsInChildren<Renderer>(true), CopyR = go.GetComponentsInChildren<Renderer>(true),
                RealL = src.GetComponentsInChildren<Light>(true), CopyL = go.GetComponentsInChildren<Light>(true),
                RealP = src.GetComponentsInChildren<ReflectionProbe>(true), CopyP = go.GetComponentsInChildren<ReflectionProbe>(true)
            };
            var keptAnim = new HashSet<Animator>();
            var realAnim = src.GetComponentsInChildren<Animator>(true);
            var copyAnim = go.GetComponentsInChildren<Animator>(true);
            if (realAnim.Length == copyAnim.Length) {
                for (var i = 0; i < realAnim.Length; i++) {
                    if (keepAnimators == null || !keepAnimators.Contains(realAnim[i])) continue;
                    k.Animators.Add((realAnim[i], copyAnim[i]));
                    keptAnim.Add(copyAnim[i]);
                }
            }
            Strip(go, keptAnim);
            // tags that would register the copy with the round get cleared
            foreach (var t in k.CopyT) if (t != null && UntagThese.Contains(t.tag)) t.gameObject.tag = "Untagged";
            go.transform.SetParent(parent, true);
            Object.Destroy(holder);
            return k;
        }

        // prunes the copy down to what it draws and sounds like (shape, materials, lights, probes, audio, solid colliders).
        // Looped, since a component can only go once the ones that depend on it are gone.
        private static void Strip(GameObject go, HashSet<Animator> keptAnim) {
            // an AudioReverbTrigger's volume collider is the entire point of it; the rule for the rest is geometry
            var reverbObjects = new HashSet<GameObject>();
            foreach (var rt in go.GetComponentsInChildren<AudioReverbTrigger>(true))
                reverbObjects.Add(rt.gameObject);
            for (var pass = 0; pass < 4; pass++) {
                var removed = false;
                foreach (var comp in go.GetComponentsInChildren<Component>(true)) {
                    if (comp == null) continue;
                    if (!ShouldRemove(comp, pass, reverbObjects, keptAnim)) continue;
                    try { Object.DestroyImmediate(comp); removed = true; } catch (Exception) { }
                }
                if (!removed && pass > 0) break;
            }
        }

        // pass 0 only removes scripts that aren't on the keep list; later passes also remove the other components
        // that don't draw, sound, or give solid geometry
        private static bool ShouldRemove(Component comp, int pass, HashSet<GameObject> reverbObjects, HashSet<Animator> keptAnim) {
            if (comp is Transform) return false;
            if (comp is MonoBehaviour mb) return !KeepScripts.Contains(mb.GetType().FullName!);
            if (pass == 0) return false;
            if (comp is MeshFilter or Renderer or LODGroup or Light or ReflectionProbe or ParticleSystem
                or AudioSource or AudioLowPassFilter or AudioHighPassFilter or AudioReverbFilter
                or AudioEchoFilter or AudioDistortionFilter or AudioChorusFilter or LensFlare)
                return false;
            if (comp is Collider c) return c.isTrigger && !reverbObjects.Contains(c.gameObject);
            if (comp is Animator a) return !keptAnim.Contains(a);
            return true;
        }

        internal static void CopyPose(Transform[]? real, Transform[]? copy) {
            if (real == null || copy == null || real.Length != copy.Length) return;
            for (var i = 1; i < real.Length; i++) {
                if (real[i] == null || copy[i] == null) continue;
                copy[i].localPosition = real[i].localPosition;
                copy[i].localRotation = real[i].localRotation;
                copy[i].localScale = real[i].localScale;
            }
        }
    }
}
