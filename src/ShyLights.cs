/*
 * Dims lamps in one room while the local player looks toward them. Build finds each lamp once and
 * records its HDRP lights and the emissive material slots that glow. Each frame, LateUpdate moves
 * a per-lamp factor F toward 0 inside the view cone and back toward 1 outside it. Apply writes F
 * to the light dimmers and, through material property blocks, to the glow colour, clearing those
 * blocks once the lamp is back to stock; OnDestroy restores every lamp.
 */
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using GameNetcodeStuff;

namespace Anomalies
{
    // Shy Lights: the room's lamps fade out while the local player looks at them and come back
    // when unobserved, dimming both the HDRP lights and the glowing material channels.
    internal class ShyLights : RoomEffect
    {
        /// <summary>
        /// Pos is the mean position of the lamp's lights, Glow holds renderer slots with their
        /// original emissive colours, F is the current brightness from 0 to 1, and Blocked records
        /// whether property-block overrides are set.
        /// </summary>
        internal class Lamp
        {
            internal Transform Root;
            internal Vector3 Pos;
            internal HDAdditionalLightData[] Lights;
            internal Light[] Raw;
            internal (Renderer rend, int slot, Color color)[] Glow;
            internal bool Blocked;
            internal float F = 1f;
        }
        internal readonly List<Lamp> Lamps = new();
        private static readonly int Emissive = Shader.PropertyToID("_EmissiveColor");
        internal static ShyLights Instance;
        internal bool LocalIn;
        internal static bool TestOff;   // eligibility pin for verification; not a user toggle
        private MaterialPropertyBlock mpb;

        protected override bool Forced => Plugin.ForceShyLights.Value;
        private static void V(string s) { if (Plugin.VerboseLog.Value) Plugin.Log.LogInfo("[Shy] " + s); }

        // Tagged root pieces that hold lights, one per lamp (tagged children and duplicates skipped so
        // each lamp dims once).
        internal static List<Transform> LampRoots(Tile tile)
        {
            var roots = new List<Transform>();
            foreach (Transform t in tile.GetComponentsInChildren<Transform>(false))
            {
                if (!t.CompareTag("PoweredLight")) continue;
                if (t.GetComponentInChildren<Light>(true) == null) continue;
                // A tagged piece inside one already kept is skipped, since parents are visited
                // before their children.
                if (roots.Any(o => t.IsChildOf(o))) continue;
                roots.Add(t);
            }
            return roots;
        }

        internal static ShyLights Build(Tile tile, Dungeon dungeon)
        {
            ShyLights sl = Make<ShyLights>("Anomalies.ShyLights", tile, dungeon);
            Instance = sl;
            sl.mpb = new MaterialPropertyBlock();
            foreach (Transform root in LampRoots(tile))
            {
                Light[] lights = root.GetComponentsInChildren<Light>(true);
                HDAdditionalLightData[] hd = lights.Select(l => l.GetComponent<HDAdditionalLightData>()).Where(x => x != null).ToArray();
                if (hd.Length == 0) continue; // plain-unity light pieces are left untouched
                var glow = new List<(Renderer, int, Color)>();
                foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
                {
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null || !mats[i].HasProperty(Emissive)) continue;
                        Color c = mats[i].GetColor(Emissive);
                        // Only slots glowing above 0.01 in their brightest channel are kept, with
                        // the original colour to scale from.
                        if (c.maxColorComponent > 0.01f) glow.Add((r, i, c));
                    }
                }
                // lights is never empty here, because LampRoots kept only roots holding a Light,
                // so the average cannot divide by zero.
                Vector3 pos = lights.Aggregate(Vector3.zero, (a, l) => a + l.transform.position) / lights.Length;
                sl.Lamps.Add(new Lamp { Root = root, Pos = pos, Lights = hd, Raw = lights, Glow = glow.ToArray() });
            }
            V($"Shy Lights: {tile.name} bounds {sl.RealBounds}, {sl.Lamps.Count} lamps ({sl.Lamps.Sum(l => l.Glow.Length)} glowing parts)");
            return sl;
        }

        void LateUpdate()
        {
            PlayerControllerB p = Local;
            Camera cam = p != null ? p.gameplayCamera : null;
            bool mine = p != null && p.isPlayerControlled && !p.isPlayerDead;
            LocalIn = !TestOff && IsAwake && mine && cam != null && InRoom(p.transform.position);
            Visions.WantShadow = LocalIn;
            if (LocalIn) Hint.Mark(Real, Real != null ? Real.transform : null, RealBounds);
            float half = Plugin.ShyAngle.Value;
            foreach (Lamp l in Lamps)
            {
                // Unobserved = stock. Only when the lamp is inside the view cone does it dim.
                float target = 1f;
                // The test uses only the angle to the lamp's centre against the half-angle
                // ShyAngle in degrees; walls in between do not count.
                if (LocalIn && Vector3.Angle(cam.transform.forward, l.Pos - cam.transform.position) < half) target = 0f;
                // A full fade-out takes 0.12 s and a full return 0.3 s; at 60 fps a fade-out steps
                // about 0.14 per frame.
                l.F = Mathf.MoveTowards(l.F, target, Time.deltaTime / (target < l.F ? 0.12f : 0.3f));
                Apply(l);
            }
        }

        private void Apply(Lamp l)
        {
            foreach (HDAdditionalLightData h in l.Lights)
                if (h != null) { h.lightDimmer = l.F; h.volumetricDimmer = l.F; }
            // A lamp is stock when fully bright, or when none of its lights is enabled with
            // intensity above 0.01, so lights the game has switched off are left alone.
            bool stock = l.F >= 0.999f || !l.Raw.Any(x => x != null && x.enabled && x.intensity > 0.01f);
            if (stock)
            {
                // Blocked makes the clear happen only once, returning the slots to their
                // materials' own emission.
                if (l.Blocked)
                {
                    foreach (var (rend, slot, _) in l.Glow)
                        if (rend != null) rend.SetPropertyBlock(null, slot);
                    l.Blocked = false;
                }
                return;
            }
            foreach (var (rend, slot, color) in l.Glow)
            {
                if (rend == null) continue;
                // Reading the block first keeps any other overrides already on that slot; the
                // shared mpb is reused so no block is allocated per frame.
                rend.GetPropertyBlock(mpb, slot);
                mpb.SetColor(Emissive, color * l.F);
                rend.SetPropertyBlock(mpb, slot);
            }
            l.Blocked = true;
        }

        private void OnDestroy()
        {
            // Setting F to 1 before Apply restores the dimmers and clears the property blocks.
            foreach (Lamp l in Lamps) { l.F = 1f; Apply(l); }
            Visions.WantShadow = false;
            if (Instance == this) Instance = null;
        }
    }
}
