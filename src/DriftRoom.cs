/*
 * Makes one generated room a low-gravity space. After the local player's Update, part of the fall
 * speed gained while airborne in the room is taken back, scaled by how much lighter the room is
 * than the gravity outside it. Every half second, LateUpdate scans for loose, settled items whose
 * floor spot lies in the room and records a seeded Floater for each. Each such item is posed above
 * that spot in LateUpdate, and again after its own Update through a Harmony postfix; one that is
 * picked up, moved or leaves the room is landed and forgotten. Build must run first: it sets the
 * static Instance that both patches read and creates the dust and hum that LateUpdate starts and
 * stops.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using DunGen;
using UnityEngine;
using UnityEngine.Rendering;

namespace Anomalies
{
    // The Drift Room interior. Dust flecks drift slowly up from the floor, loose items rise a little
    // into the air and slowly turn, and a low hum fills the room. Players in the room fall more slowly:
    // part of the fall speed gained each airborne frame is taken back. Movement itself is untouched.
    internal class DriftRoom : RoomEffect
    {
        /// <summary>
        /// Per-item float state, filled once in Scan from a generator seeded by the item's id so
        /// every client draws the same numbers: Rise in metres, Phase from 0 to 1, Period in
        /// seconds, Spin in degrees per second, and Since as the local lift time that drives the
        /// ease-in.
        /// </summary>
        internal class Floater
        {
            internal Quaternion BaseRot;
            internal float Rise, Phase, Period, Spin, Since;
            internal Vector3 Axis;
            internal Vector3 Floor;   // targetFloorPosition when we lifted it
        }

        /// <summary>
        /// Set by Build and cleared in OnDestroy; both Harmony patches do nothing while it is null,
        /// so only the last built Drift Room is driven.
        /// </summary>
        internal static DriftRoom Instance;
        /// <summary>
        /// Base fall acceleration per second; AfterPlayerUpdate takes the removed share of gravity
        /// from it.
        /// </summary>
        internal const float VanillaGravity = 38f;

        /// <summary>
        /// Items currently lifted; entries are added only in Scan and removed only in Land.
        /// </summary>
        internal readonly Dictionary<GrabbableObject, Floater> Floating = new();
        internal bool LocalIn;
        internal ParticleSystem Dust;
        internal AudioSource Hum;
        private float nextScan;
        /// <summary>
        /// Cached reflection handles; lgLooked makes the type lookup run only once, even when
        /// nothing is found.
        /// </summary>
        private static System.Reflection.PropertyInfo lgActive, lgScale;
        private static bool lgLooked;

        protected override bool Forced => Plugin.ForceDriftRoom.Value;
        private static void V(string s) { if (Plugin.VerboseLog.Value) Plugin.Log.LogInfo("[Drift] " + s); }

        internal static DriftRoom Build(Tile tile, Dungeon dungeon)
        {
            DriftRoom d = Make<DriftRoom>("Anomalies.DriftRoom", tile, dungeon);
            Instance = d;
            d.Dress();
            V($"Drift Room: {tile.name} bounds {d.RealBounds}, gravity x{d.Scale():F2}");
            return d;
        }

        // Another mod's lower gravity, when one is installed: found reflectively, and nothing of
        // theirs is changed here.
        internal static float Outside()
        {
            // The outside scale is returned only while the other type's Active flag is true; a
            // missing type or any reflection failure falls back to 1, normal gravity.
            if (!lgLooked)
            {
                lgLooked = true;
                Type lgType = AccessTools.TypeByName("LowGravity.Gravity");
                if (lgType != null) { lgActive = AccessTools.Property(lgType, "Active"); lgScale = AccessTools.Property(lgType, "Scale"); }
            }
            try { if (lgActive != null && lgScale != null && (bool)lgActive.GetValue(null)) return (float)lgScale.GetValue(null); } catch { }
            return 1f;
        }

        internal float Scale()
        {
            // Example: with no outside scale and the setting at 0.4, the room keeps 40% of
            // gravity; a setting of 0 or 5 is clamped to 0.1 or 1.
            if (Outside() >= 0.999f) return Mathf.Clamp(Plugin.DriftGravity.Value, 0.1f, 1f);
            // With another mod's gravity active: at least as light as that, and no heavier than 0.15.
            return Mathf.Min(0.15f, Outside());
        }

        internal void AfterPlayerUpdate(PlayerControllerB p)
        {
            // Recomputed every frame, so leaving the room, dying or IsAwake turning false stops the
            // effect on the next Update.
            LocalIn = IsAwake && p.isPlayerControlled && !p.isPlayerDead && InRoom(p.transform.position);
            if (LocalIn) Hint.Mark(Real, Real != null ? Real.transform : null, RealBounds);
            // Grounded, jetpack, ladder and underwater movement have their own vertical handling
            // and are left alone; so are scripted interact animations, except the shocking
            // minigame.
            if (!LocalIn || p.thisController == null || p.thisController.isGrounded || p.jetpackControls
                || p.isClimbingLadder || p.isUnderwater) return;
            if (p.inSpecialInteractAnimation && !p.inShockingMinigame) return;
            // Example: outside 1 and Scale 0.4 give removed 0.6, so at 60 fps each frame adds 38 ×
            // 0.6 / 60 = 0.38 to fallValue. If another mod's gravity is already at or below Scale,
            // removed is zero or negative and nothing is added.
            float removed = Outside() - Scale();
            if (removed <= 0f) return;
            float extra = VanillaGravity * removed * Time.deltaTime;
            // fallValue is capped at the jump force; fallValueUncapped is only raised while the
            // external vertical force does not dominate the fall.
            p.fallValue = Mathf.Min(p.fallValue + extra, p.jumpForce);
            if (Mathf.Abs(p.externalForceAutoFade.y) - Mathf.Abs(p.fallValue) < 5f) p.fallValueUncapped += extra;
        }

        void LateUpdate()
        {
            bool active = IsAwake;
            if (Time.time >= nextScan)
            {
                nextScan = Time.time + 0.5f;
                if (active) Scan();
            }
            // One time base for the whole pass, so every floater's bob and spin in this frame read
            // the same value.
            float nt = NetTime();
            // Held, moved or out-of-room things lose their float and drop where they are.
            List<GrabbableObject> drop = new();
            foreach (var pair in Floating)
            {
                GrabbableObject g = pair.Key;
                Floater f = pair.Value;
                if (g == null) { drop.Add(g); continue; }
                if (!active || !Loose(g) || !InRoom(f.Floor)) { drop.Add(g); continue; }
                // The threshold is a squared distance, so a floor spot shifted by more than 0.1 m
                // means the game moved the item and its recorded Floor is stale.
                if ((FloorOf(g) - f.Floor).sqrMagnitude > 0.01f) { drop.Add(g); continue; }
                Pose(g, f, nt);
            }
            // Items are landed after the loop because Land removes dictionary entries, and
            // removing them during the foreach would throw.
            foreach (GrabbableObject g in drop) Land(g);
            if (Dust != null)
            {
                // Dust runs only while the local player is within the room's half-diagonal plus 25
                // m of its centre.
                bool near = active && Local != null
                    && Vector3.Distance(Local.transform.position, RealBounds.center) < RealBounds.extents.magnitude + 25f;
                if (near && !Dust.isPlaying) Dust.Play();
                else if (!near && Dust.isPlaying) Dust.Stop();
            }
            if (Hum != null)
            {
                // The hum follows only the room's active state; its own 3D rolloff handles
                // distance.
                if (active && !Hum.isPlaying) Hum.Play();
                else if (!active && Hum.isPlaying) Hum.Stop();
            }
        }

        // Lift eases in over three seconds, the bob is a sine on the shared network time, and the
        // item turns about its own axis.
        private static void Pose(GrabbableObject g, Floater f, float t)
        {
            // Example: 1.5 s after lifting, Clamp01 gives 0.5 and SmoothStep 0.5, so the item sits
            // at half its rise and half its current turn angle. Since is local time, so each
            // client eases in from its own lift, while bob and spin use the shared time.
            float ease = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Time.time - f.Since) / 3f));
            // The bob is ±0.12 m around Rise, one cycle every Period seconds; Phase offsets items
            // so they do not move in step.
            float bob = 0.12f * Mathf.Sin((t / f.Period + f.Phase) * Mathf.PI * 2f);
            g.transform.position = f.Floor + Vector3.up * ((f.Rise + bob) * ease);
            // Rotation is rebuilt from BaseRot each call rather than accumulated, so posing twice
            // in a frame gives the same result.
            g.transform.rotation = Quaternion.AngleAxis((t * f.Spin + f.Phase * 360f) * ease, f.Axis) * f.BaseRot;
        }

        // Re-poses a floater after its own Update, as long as it still rests where it was lifted.
        internal void Hold(GrabbableObject g)
        {
            // Uses the same floor-spot test as LateUpdate; a mismatch here only skips posing, and
            // LateUpdate then lands the item.
            if (Floating.TryGetValue(g, out Floater f) && Loose(g) && (FloorOf(g) - f.Floor).sqrMagnitude <= 0.01f)
                Pose(g, f, NetTime());
        }

        /// <summary>
        /// Settled means falling for at least a second and having hit the ground, so items still
        /// dropping are never lifted mid-fall.
        /// </summary>
        private static bool Loose(GrabbableObject g)
        {
            // Only items lying settled on the ground, not held, pocketed, parented or an apparatus.
            return g != null && g.isActiveAndEnabled && !g.isHeld && !g.isPocketed && !g.isHeldByEnemy
                && g.parentObject == null && g.fallTime >= 1f && g.hasHitGround && !(g is LungProp) && g.itemProperties != null;
        }

        /// <summary>
        /// targetFloorPosition is in the parent's space when there is a parent, so it is converted
        /// to world space for the room test and for comparison with the saved Floor.
        /// </summary>
        private static Vector3 FloorOf(GrabbableObject g)
        {
            // Its own floor spot, in world space.
            return g.transform.parent != null ? g.transform.parent.TransformPoint(g.targetFloorPosition) : g.targetFloorPosition;
        }

        private void Scan()
        {
            // Items already floating or not loose are skipped, so each item gets one Floater until
            // it lands.
            foreach (GrabbableObject g in FindObjectsOfType<GrabbableObject>())
            {
                if (Floating.ContainsKey(g) || !Loose(g)) continue;
                Vector3 floor = FloorOf(g);
                if (!InRoom(floor)) continue;
                // Networked items seed from NetworkObjectId so all clients agree; others fall back
                // to the local instance id.
                ulong id = (ulong)(g.NetworkObject != null ? (long)g.NetworkObjectId : g.GetInstanceID());
                var rnd = new System.Random((int)(id * 2654435761ul % 2147483647ul)); // same rise and turn everywhere
                // Rise starts between 0.5 and 1.6 m before the ceiling check.
                float rise = 0.5f + (float)rnd.NextDouble() * 1.1f;
                // Keep the item below the ceiling, allowing for its own size.
                float radius = 0.3f;
                Renderer mine = g.GetComponentInChildren<Renderer>();
                // The radius is the renderer bounds' half-diagonal, kept between 0.1 and 1.2 m;
                // with no renderer, 0.3 m is used.
                if (mine != null) radius = Mathf.Clamp(mine.bounds.extents.magnitude, 0.1f, 1.2f);
                // Example: a ceiling 2 m above the floor gives up.distance 1.7, so the cap is 1.7
                // + 0.3 − radius 0.5 − 0.3 = 1.2 m; a cap below 0.15 m still lifts 0.15 m, and
                // with no hit within 6 m the seeded rise stands.
                if (Physics.Raycast(floor + Vector3.up * 0.3f, Vector3.up, out RaycastHit up, 6f, Haunt.Mask, QueryTriggerInteraction.Ignore))
                    rise = Mathf.Clamp(Mathf.Min(rise, up.distance + 0.3f - radius - 0.3f), 0.15f, rise);
                // Initialisers draw from the seeded generator in written order, so reordering them
                // changes every item's float on every client. Period is 4 to 7 s, Spin 6 to 18
                // degrees per second in either direction, and the axis is mostly vertical with up
                // to half a unit of tilt in x and z.
                Floating[g] = new Floater
                {
                    BaseRot = g.transform.rotation,
                    Rise = rise,
                    Phase = (float)rnd.NextDouble(),
                    Period = 4f + (float)rnd.NextDouble() * 3f,
                    Spin = (6f + (float)rnd.NextDouble() * 12f) * (rnd.Next(2) == 0 ? -1f : 1f),
                    Axis = new Vector3((float)rnd.NextDouble() - 0.5f, 1f, (float)rnd.NextDouble() - 0.5f).normalized,
                    Since = Time.time,
                    Floor = floor,
                };
                V($"floating {g.itemProperties.itemName} ({id}) {rise:F2} m up");
            }
        }

        private void Land(GrabbableObject g)
        {
            // A held, pocketed or parented item keeps the pose its holder gives it; otherwise its
            // original rotation comes back.
            if (g != null && Floating.TryGetValue(g, out Floater f) && !g.isHeld && !g.isPocketed && g.parentObject == null)
            {
                g.transform.rotation = f.BaseRot;
                // Only put it back down if it still rests where we lifted it.
                if ((FloorOf(g) - f.Floor).sqrMagnitude <= 0.01f) g.transform.position = f.Floor;
            }
            // Removal happens on every path, so an item that fails the checks still stops
            // floating.
            Floating.Remove(g);
            if (g != null) V(g.itemProperties?.itemName + " back on the floor");
        }

        // The rising dust and the hum, placed on the room's floor.
        private void Dress()
        {
            // Floor height comes from a ray cast down from just under the bounds' top; with no
            // hit, the bounds' bottom is used.
            Bounds b = RealBounds;
            float floorY = b.min.y;
            if (Physics.Raycast(new Vector3(b.center.x, b.max.y - 0.2f, b.center.z), Vector3.down, out RaycastHit hit, b.size.y, Haunt.Mask, QueryTriggerInteraction.Ignore))
                floorY = hit.point.y;
            float area = b.size.x * b.size.z;
            // Dust and hum are built in separate try blocks so one failing leaves the other; a
            // failed part stays null and LateUpdate skips it.
            try
            {
                GameObject go = new GameObject("Drift dust");
                go.transform.SetParent(transform, false);
                go.transform.position = new Vector3(b.center.x, floorY + 0.05f, b.center.z);
                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                // Stopped and cleared at once so nothing emits until LateUpdate plays it with the
                // player nearby.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = ps.main;
                main.loop = true;
                main.playOnAwake = false;
                // Flecks have no start speed and rise only through velocity over lifetime, 0.12 to
                // 0.32 m/s, so a 9 to 14 s life carries one up roughly 1 to 4.5 m.
                main.startLifetime = new ParticleSystem.MinMaxCurve(9f, 14f);
                main.startSpeed = 0f;
                main.startSize = new ParticleSystem.MinMaxCurve(0.006f, 0.03f);
                main.startRotation3D = true;
                main.startRotationX = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startRotationY = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.startRotationZ = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
                main.gravityModifier = 0f;
                // World space keeps emitted flecks in place if the parent moves; AlwaysSimulate
                // keeps them going while off screen.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 700;
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
                var emission = ps.emission;
                // Example: a 10 by 12 m room has area 120, giving 54 flecks per second; small
                // rooms get at least 15 and large ones at most 70.
                emission.rateOverTime = Mathf.Clamp(area * 0.45f, 15f, 70f);
                var shape = ps.shape;
                shape.shapeType = ParticleSystemShapeType.Box;
                // The emitter box is inset half a metre from each wall but is never narrower than
                // 1 m.
                shape.scale = new Vector3(Mathf.Max(1f, b.size.x - 1f), 0.1f, Mathf.Max(1f, b.size.z - 1f));
                var vel = ps.velocityOverLifetime;
                vel.enabled = true;
                vel.space = ParticleSystemSimulationSpace.World;
                vel.x = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);
                vel.y = new ParticleSystem.MinMaxCurve(0.12f, 0.32f);
                vel.z = new ParticleSystem.MinMaxCurve(-0.03f, 0.03f);
                var noise = ps.noise;
                noise.enabled = true;
                noise.strength = 0.08f;
                noise.frequency = 0.3f;
                noise.scrollSpeed = 0.1f;
                var rot = ps.rotationOverLifetime;
                rot.enabled = true;
                rot.separateAxes = true;
                rot.x = new ParticleSystem.MinMaxCurve(-1f, 1f);
                rot.y = new ParticleSystem.MinMaxCurve(-1f, 1f);
                rot.z = new ParticleSystem.MinMaxCurve(-1f, 1f);
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // Flecks grow in over the first 10% of their life and shrink away over the last
                // 15%, so none pop in or out.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0f), new Keyframe(0.1f, 1f), new Keyframe(0.85f, 1f), new Keyframe(1f, 0f)));
                ParticleSystemRenderer pr = go.GetComponent<ParticleSystemRenderer>();
                pr.renderMode = ParticleSystemRenderMode.Mesh;
                // A temporary cube lends its built-in mesh; destroying the cube object leaves the
                // shared mesh asset in place.
                GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                pr.mesh = cube.GetComponent<MeshFilter>().sharedMesh;
                Destroy(cube);
                pr.sharedMaterial = GritMaterial(Real);
                pr.shadowCastingMode = ShadowCastingMode.Off;
                pr.receiveShadows = true;
                Dust = ps;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Drift Room dust failed: " + e.Message);
            }
            try
            {
                GameObject go = new GameObject("Drift hum");
                go.transform.SetParent(transform, false);
                go.transform.position = new Vector3(b.center.x, floorY + 1.5f, b.center.z);
                AudioSource hum = go.AddComponent<AudioSource>();
                hum.clip = HumClip();
                hum.loop = true;
                hum.playOnAwake = false;
                hum.spatialBlend = 1f;
                hum.rolloffMode = AudioRolloffMode.Linear;
                // Full volume within the smaller half-extent, and never less than 2 m, fading
                // linearly to silence at the half-diagonal plus 8 m.
                hum.minDistance = Mathf.Max(2f, Mathf.Min(b.extents.x, b.extents.z));
                hum.maxDistance = new Vector2(b.extents.x, b.extents.z).magnitude + 8f;
                hum.dopplerLevel = 0f;
                hum.volume = 0.5f;
                // Route through the room's own mixer group, or else the local player's.
                AudioSource roomAudio = Real.GetComponentInChildren<AudioSource>(true);
                PlayerControllerB local = Local;
                hum.outputAudioMixerGroup = roomAudio != null && roomAudio.outputAudioMixerGroup != null ? roomAudio.outputAudioMixerGroup
                    : local != null && local.movementAudio != null ? local.movementAudio.outputAudioMixerGroup : null;
                Hum = hum;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Drift Room hum failed: " + e.Message);
            }
        }

        // A dull opaque material for the grit, copied from the room's own lit materials when one exists.
        internal static Material GritMaterial(Tile tile)
        {
            // Takes the first opaque HDRP/Lit material in the tile (render queue under 2500) and
            // copies it, so the room's own material is never altered; with no match, a fresh
            // HDRP/Lit material is made.
            Material source = null;
            if (tile != null)
            {
                foreach (MeshRenderer r in tile.GetComponentsInChildren<MeshRenderer>(true))
                {
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m != null && m.shader != null && m.shader.name == "HDRP/Lit" && m.renderQueue < 2500) { source = m; break; }
                    }
                    if (source != null) break;
                }
            }
            Material grit = source != null ? new Material(source) : new Material(Shader.Find("HDRP/Lit"));
            grit.name = "Drift grit";
            if (grit.HasProperty("_BaseColor")) grit.SetColor("_BaseColor", new Color(0.32f, 0.3f, 0.27f, 1f));
            if (grit.HasProperty("_EmissiveColor")) grit.SetColor("_EmissiveColor", Color.black);
            grit.enableInstancing = true;
            return grit;
        }

        // Four seconds of a 50 Hz mains hum with a few harmonics and a slow swell.
        private static AudioClip HumClip()
        {
            // 4 s at 44100 samples per second is 176400 samples; the 50, 100, 150 and 250 Hz tones
            // and the 0.25 Hz swell all complete whole cycles in that time, so the looped clip has
            // no seam.
            const int rate = 44100, count = rate * 4;
            float[] data = new float[count];
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)rate;
                float swell = 0.75f + 0.25f * Mathf.Sin(t * Mathf.PI * 2f * 0.25f);
                float wave = 0.55f * Mathf.Sin(t * Mathf.PI * 2f * 50f)
                    + 0.3f * Mathf.Sin(t * Mathf.PI * 2f * 100f + 0.7f)
                    + 0.12f * Mathf.Sin(t * Mathf.PI * 2f * 150f + 1.9f)
                    + 0.05f * Mathf.Sin(t * Mathf.PI * 2f * 250f);
                // The wave weights sum to 1.02 and the swell peaks at 1, so the 0.5 factor keeps
                // samples within about ±0.51.
                data[i] = wave * swell * 0.5f;
            }
            AudioClip clip = AudioClip.Create("Drift hum", count, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        private void OnDestroy()
        {
            // Keys are copied first because Land removes entries; every floater is set back down
            // before the room goes away.
            foreach (GrabbableObject g in Floating.Keys.ToList()) Land(g);
            if (Instance == this) Instance = null;
        }
    }

    // Low gravity for the local player in a Drift Room, applied after the player's own Update.
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class DriftGravityPatch
    {
        /// <summary>
        /// Only the local player's controller is adjusted; other players' controllers pass through
        /// untouched.
        /// </summary>
        static void Postfix(PlayerControllerB __instance)
        {
            DriftRoom room = DriftRoom.Instance;
            if (room == null || GameNetworkManager.Instance == null
                || __instance != GameNetworkManager.Instance.localPlayerController) return;
            room.AfterPlayerUpdate(__instance);
        }
    }
    // The floaters' pose is reapplied after GrabbableObject.Update itself, so the item's own Update
    // does not undo it.
    [HarmonyPatch(typeof(GrabbableObject), "Update")]
    internal static class DriftHoldPatch
    {
        static void Postfix(GrabbableObject __instance)
        {
            DriftRoom room = DriftRoom.Instance;
            // This runs for every item every frame, so the count check keeps it cheap when nothing
            // floats; Hold itself ignores items not in the map.
            if (room != null && room.Floating.Count > 0) room.Hold(__instance);
        }
    }
}
