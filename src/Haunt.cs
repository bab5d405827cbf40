/*
 * Static helpers shared by the anomalies: a verbose log, the raycast mask, floor probing, spatial
 * one-shot sound, tile lookup, a synthesised whisper, a dust spray, an on-screen-and-unblocked
 * test and a dungeon grit material. Whisper and Grit build their result on the first call and keep
 * returning it from a static field after that.
 */
using DunGen;
using GameNetcodeStuff;
using UnityEngine;

namespace Anomalies
{
    /// <summary>
    /// Footing, geometry and sound for the scene anomalies: finding the dungeon tile under a
    /// point, finding a valid floor point somewhere down a corridor, mapping world position to the
    /// visible screen, building a spatial one-shot and the whisper and grit behind it.
    /// </summary>
    internal static class Haunt
    {
        private static AudioClip whisper;
        private static Material grit;
        /// <summary>
        /// Writes only when the VerboseLog setting is on, with a fixed prefix.
        /// </summary>
        internal static void V(string s)
        {
            if (Plugin.VerboseLog.Value)
            {
                Plugin.Log.LogInfo("[Vision] " + s);
            }
        }

        /// <summary>
        /// When StartOfRound is absent, -1 selects every layer.
        /// </summary>
        internal static int Mask => StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;

        /// <summary>Downward ray to an upward-ish surface (NavMesh is the arbiter later).</summary>
        internal static bool Down(Vector3 from, float range, out Vector3 floor)
        {
            floor = default;
            // A normal y of at least 0.8 accepts surfaces tilted up to about 37°; walls and steep
            // slopes fail.
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, range, Mask, QueryTriggerInteraction.Ignore) && hit.normal.y >= 0.8f)
            {
                floor = hit.point;
                return true;
            }
            return false;
        }

        /// <summary>A spatially-blended AudioSource, down the local player's output.</summary>
        internal static AudioSource Audio(GameObject on, float maxDistance)
        {
            // Rolloff is linear: full volume within 1.5 m, silent at maxDistance, with no Doppler
            // shift. It borrows the local player's movementAudio mixer group when one exists.
            AudioSource src = on.AddComponent<AudioSource>();
            src.playOnAwake = false;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1.5f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            if (local != null && local.movementAudio != null)
            {
                src.outputAudioMixerGroup = local.movementAudio.outputAudioMixerGroup;
            }
            return src;
        }

        internal static void OneShot(Vector3 at, AudioClip clip, float volume, float maxDistance = 25f)
        {
            if (clip == null)
            {
                return;
            }
            // The throwaway host outlives the clip by half a second and is then destroyed.
            GameObject host = new GameObject("Anomalies.Sound") { transform = { position = at } };
            Audio(host, maxDistance).PlayOneShot(clip, volume);
            Object.Destroy(host, clip.length + 0.5f);
        }

        /// <summary>The dungeon tile whose bounds hold the point just above the feet.</summary>
        internal static Tile TileAt(Vector3 feet)
        {
            // Returns the first tile whose bounds hold a point half a metre above the feet.
            // Returns null with no dungeon or no match.
            Dungeon d = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            if (d == null)
            {
                return null;
            }
            Vector3 point = feet + Vector3.up * 0.5f;
            foreach (Tile tile in d.AllTiles)
            {
                if (tile != null && tile.Bounds.Contains(point))
                {
                    return tile;
                }
            }
            return null;
        }

        /// <summary>Noise whisper: about 1.2 seconds of soft hush with faint vowel bumps.</summary>
        internal static AudioClip Whisper()
        {
            if (whisper != null)
            {
                return whisper;
            }
            // 52920 mono samples at 44100 Hz make exactly 1.2 s.
            int n = 52920;
            float[] data = new float[n];
            // A fixed seed makes the clip identical every time it is built.
            System.Random rnd = new System.Random(7);
            float low = 0f, acc = 0f, prev = 0f;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)n;
                float noise = (float)rnd.NextDouble() * 2f - 1f;
                low += (noise - low) * 0.35f;           // the hush is low-passed
                acc = low - prev;                        // and high-passed back in: formant rasp
                prev = low;
                // The outer sine fades in and out over the clip. The second factor swings between
                // 0.55 and 1 over 3.2 half-cycles, giving about three bumps.
                float env = Mathf.Sin(t * Mathf.PI) * (0.55f + 0.45f * Mathf.Abs(Mathf.Sin(t * Mathf.PI * 3.2f)));
                data[i] = acc * env * 1.6f;
            }
            whisper = AudioClip.Create("Anomalies whisper", n, 1, 44100, false);
            whisper.SetData(data, 0);
            return whisper;
        }

        /// <summary>
        /// One dust spray at footing height: the caller's material, small mesh bits, gravity
        /// folding them back down.
        /// </summary>
        internal static void DustBurst(Vector3 at, Material mat, float size)
        {
            GameObject host = new GameObject("Anomalies.Dust");
            host.transform.position = at;
            ParticleSystem ps = host.AddComponent<ParticleSystem>();
            // Stopped and cleared first, since a particle system's duration can't be changed while
            // it plays.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.duration = 0.2f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.008f, 0.035f);
            main.gravityModifier = 0.35f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startRotation3D = true;
            main.startRotationX = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            main.startRotationY = new ParticleSystem.MinMaxCurve(0f, 6.28f);
            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // Emission over time is zero; all 140 bits come out in one burst at the start.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)140) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // The spawn sphere radius is clamped to 0.1–0.5 m whatever size is passed.
            shape.radius = Mathf.Clamp(size, 0.1f, 0.5f);
            ParticleSystemRenderer r = host.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Mesh;
            // A cube primitive is made only to borrow its mesh for the particles, then destroyed.
            GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Cube);
            r.mesh = quad.GetComponent<MeshFilter>().sharedMesh;
            Object.Destroy(quad);
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // No manual position ticking: world-space particles stay where they were born.
            ps.Play();
            // The host is destroyed after 3 s, past the 1.6 s longest particle lifetime.
            Object.Destroy(host, 3f);
        }

        /// <summary>On screen (within the margin) and unoccluded from the camera.</summary>
        internal static bool InSight(Camera cam, Vector3 at, float margin = 1f)
        {
            // Each unit of margin allows 5% of slack past the screen edge. Margin 1 accepts x and
            // y from -0.05 to 1.05, and margin 0 only the screen itself. Points behind or within
            // 0.1 of the camera fail.
            Vector3 v = cam.WorldToViewportPoint(at);
            if (v.z <= 0.1f || v.x < -0.05f * margin || v.x > 1f + 0.05f * margin || v.y < -0.05f * margin || v.y > 1f + 0.05f * margin)
            {
                return false;
            }
            return Puppet.Visible(cam.transform.position, at);
        }

        /// <summary>
        /// The dungeon's grit material, taken from its first tile. Cached once made.
        /// </summary>
        internal static Material Grit()
        {
            if (grit != null)
            {
                return grit;
            }
            Dungeon d = RoundManager.Instance?.dungeonGenerator?.Generator?.CurrentDungeon;
            // Passes the first tile to DriftRoom.GritMaterial, or null when there is no dungeon or
            // no tile.
            grit = DriftRoom.GritMaterial(d != null && d.AllTiles.Count > 0 ? d.AllTiles[0] : null);
            return grit;
        }
    }
}
