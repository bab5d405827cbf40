/*
 * Shows a fake copy of one of today's monsters somewhere in the player's forward view, then
 * decides each frame whether that copy should end. Today narrows the level's spawn list to the
 * vetted kinds. FindSpot fans rays out from the camera and walks back along each one to find a
 * floor point 10 to 25.5 m away that is on screen, unblocked and clear of players and monsters. It
 * prefers a lit point and falls back to the first dark one. Make builds the stripped copy there
 * and sets Chest and Born, which Tick then reads to judge distance, age, sight and a steady gaze.
 */
using GameNetcodeStuff;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace Anomalies
{
    /// <summary>
    /// Phantom monster silhouette: a copy of one of today's monsters, placed in the player's view
    /// at least 10 m off. It ends when the player comes within 8 m, when it is looked at squarely
    /// (or caught in a held light) for 0.4 s, when it goes unwatched too long, or after 20 s.
    /// </summary>
    internal class Phantom : MonoBehaviour
    {
        internal string Ended;              // "lit" / "close" / "time" / "looked away" / "never seen" / null while live
        internal EnemyType Type;
        /// <summary>
        /// Point at roughly chest height above the feet, set by Make; every distance, sight and
        /// gaze test in Tick aims here.
        /// </summary>
        internal Vector3 Chest;
        internal bool UnderLamp;
        /// <summary>
        /// Time.time when Make built the copy; Tick ends it 20 s after this.
        /// </summary>
        internal float Born;
        /// <summary>
        /// Negative means no unwatched stretch is running. Tick stamps it on the first unseen frame
        /// and sets it back to -1 whenever the copy is seen.
        /// </summary>
        internal float UnseenSince = -1f;   // watched then unwatched - a grace while knuckles turn
        /// <summary>
        /// Seconds of unbroken direct or lit gaze; any frame without it resets this to zero.
        /// </summary>
        internal float LitFor;
        /// <summary>
        /// Set on the first frame the copy is seen. It shortens the unwatched grace from 3 s to 1 s
        /// and picks the end reason.
        /// </summary>
        internal bool EverSeen;
        private static float nextWhy;       // throttle the no-spot diagnosis to once every 5 s
        internal static bool LastLit;       // which way the last FindSpot went, for the log

        /// <summary>Which monsters may be phantoms.</summary>
        internal static readonly string[] Vetted = { "Flowerman", "Spring", "Crawler", "Nutcracker", "Hoarding bug", "Masked", "Puffer", "Butler" };

        /// <summary>
        /// Returns each distinct vetted type with a prefab from the current level's spawn list,
        /// ignoring rarity. Returns an empty list when there is no RoundManager or level.
        /// </summary>
        internal static List<EnemyType> Today()
        {
            SelectableLevel level = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
            List<EnemyType> kinds = new List<EnemyType>();
            if (level == null)
            {
                return kinds;
            }
            foreach (SpawnableEnemyWithRarity spawn in level.Enemies)
            {
                if (spawn != null && spawn.enemyType != null && spawn.enemyType.enemyPrefab != null
                    && Vetted.Contains(spawn.enemyType.enemyName) && !kinds.Contains(spawn.enemyType))
                {
                    kinds.Add(spawn.enemyType);
                }
            }
            return kinds;
        }

        /// <summary>
        /// True when some enabled, active light with intensity above zero lies within 7 m of a
        /// point 1.2 m above the feet and has an unblocked line to it. A light's own range counts
        /// only when it is positive and below 7. For example, a lamp with range 12 standing 8 m
        /// away is skipped.
        /// </summary>
        internal static bool Lit(Vector3 feet)
        {
            RoundManager rm = RoundManager.Instance;
            if (rm == null || rm.allPoweredLights == null)
            {
                return false;
            }
            Vector3 at = feet + Vector3.up * 1.2f;
            foreach (Light light in rm.allPoweredLights)
            {
                if (light == null || !light.enabled || !light.gameObject.activeInHierarchy || light.intensity <= 0f)
                {
                    continue;
                }
                Vector3 from = light.transform.position;
                float range = Mathf.Min(light.range > 0f ? light.range : 7f, 7f);
                if ((from - at).sqrMagnitude > range * range)
                {
                    continue;
                }
                if (!Physics.Linecast(from, at, Haunt.Mask, QueryTriggerInteraction.Ignore))
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool FindSpot(PlayerControllerB p, out Vector3 feet)
        {
            feet = default;
            Camera cam = p.gameplayCamera;
            Vector3 eye = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            // The view is flattened to the horizontal. Looking almost straight up or down leaves
            // nearly nothing to fan out from, so the search gives up.
            fwd.y = 0f;
            if (fwd.sqrMagnitude < 0.01f)
            {
                return false;
            }
            fwd.Normalize();
            // With a light on, the fan sits 20–28° off centre, which is outside the 18° cone where
            // Tick counts a lit gaze. Without a light it stays 6–14° off centre, and the angles
            // are tried in this order.
            float[] angles = LightOn(p) ? new[] { 24f, -24f, 28f, -28f, 20f, -20f } : new[] { 9f, -9f, 14f, -14f, 6f, -6f };
            Dictionary<string, int> why = new Dictionary<string, int>();
            // Counts rejections by reason for the throttled diagnosis below.
            void No(string y) { why.TryGetValue(y, out int n); why[y] = n + 1; }
            Vector3 dim = default;
            bool dimFound = false;
            foreach (float ang in angles)
            {
                Vector3 dir = Quaternion.Euler(0f, ang, 0f) * fwd;
                // A ray that hits nothing within 30 m is treated as open to 30 m.
                float hit = Physics.Raycast(eye, dir, out RaycastHit wall, 30f, Haunt.Mask, QueryTriggerInteraction.Ignore)
                    ? wall.distance : 30f;
                if (hit < 11f)
                {
                    No("wall within 11 m");
                    continue;
                }
                // Walks toward the player in 2 m steps. It starts 1.2 m short of the wall, capped
                // at 24 m, and stops below 10 m. A wall at 17 m gives tries at 15.8, 13.8 and 11.8
                // m.
                for (float dist = Mathf.Min(hit - 1.2f, 24f); dist >= 10f; dist -= 2f)
                {
                    // Probes down 5 m from half a metre above the ray point, so the floor may lie
                    // well below eye height.
                    if (!Haunt.Down(eye + dir * dist + Vector3.up * 0.5f, 5f, out Vector3 spot))
                    {
                        No("no floor");
                        continue;
                    }
                    if (NavMesh.SamplePosition(spot, out NavMeshHit nm, 1.2f, NavMesh.AllAreas))
                    {
                        spot = nm.position;     // stand on the same surface the real monster would use
                    }
                    // Distance is measured from the player's feet, not the eye. A height gap over
                    // 3 m is rejected, which keeps the spot near the player's own level.
                    float d = Vector3.Distance(spot, p.transform.position);
                    if (d < 10f || d > 25.5f || Mathf.Abs(spot.y - p.transform.position.y) > 3f)
                    {
                        No("distance/height");
                        continue;
                    }
                    // A margin of 0 means the point must be strictly inside the viewport.
                    if (!Haunt.InSight(cam, spot + Vector3.up * 1.2f, 0f))
                    {
                        No("off screen");
                        continue;
                    }
                    // A low point 0.4 m up must also be unblocked, so the copy isn't standing
                    // behind a waist-high obstacle.
                    if (!Puppet.Visible(eye, spot + Vector3.up * 0.4f))
                    {
                        No("hidden");
                        continue;
                    }
                    // The spot is refused within 3 m of a controlled player or 4 m of a living
                    // monster.
                    if (StartOfRound.Instance.allPlayerScripts.Any(o => o != null && o.isPlayerControlled
                        && Vector3.Distance(o.transform.position, spot) < 3f))
                    {
                        No("crewmate");
                        continue;
                    }
                    if (RoundManager.Instance.SpawnedEnemies.Any(e => e != null && !e.isEnemyDead
                        && Vector3.Distance(e.transform.position, spot) < 4f))
                    {
                        No("monster");
                        continue;
                    }
                    // A dark spot that's otherwise fine is kept as a fallback in case no lit one
                    // turns up.
                    if (!Lit(spot))
                    {
                        No("dark");
                        if (!dimFound)
                        {
                            dim = spot;
                            dimFound = true;
                        }
                        continue;
                    }
                    feet = spot;
                    LastLit = true;
                    return true;
                }
            }
            // Reached only when no lit spot turned up; LastLit then records that a dark one was
            // used.
            if (dimFound)
            {
                feet = dim;
                LastLit = false;
                return true;
            }
            // Writes at most one diagnosis every 5 s, no matter how often FindSpot fails.
            if (Time.time >= nextWhy)
            {
                nextWhy = Time.time + 5f;
                Haunt.V("no phantom spot: " + string.Join(", ", why.Select(kv => $"{kv.Key} {kv.Value}")) + (LightOn(p) ? " (light on)" : ""));
            }
            return false;
        }

        /// <summary>
        /// Builds the copy facing faceTo on the horizontal only. When the two points nearly
        /// coincide it uses the identity rotation. Returns null, with the host destroyed, when
        /// nothing visible remains.
        /// </summary>
        internal static Phantom Make(EnemyType type, Vector3 feet, Vector3 faceTo)
        {
            GameObject prefab = type.enemyPrefab;
            Vector3 dir = faceTo - feet;
            dir.y = 0f;
            Quaternion rot = dir.sqrMagnitude > 0.01f ? Quaternion.LookRotation(dir.normalized, Vector3.up) : Quaternion.identity;
            GameObject host = new GameObject("Anomalies.Phantom " + type.enemyName);
            Phantom p = host.AddComponent<Phantom>();
            p.Type = type;
            // The prefab's own animators, inactive ones included, are handed to Cloner.Make.
            HashSet<Animator> owned = new HashSet<Animator>(prefab.GetComponentsInChildren<Animator>(true));
            Cloner.Copy cl = Cloner.Make(prefab, host.transform, feet, rot, owned);
            int radar = LayerMask.NameToLayer("MapRadar");
            int scan = LayerMask.NameToLayer("ScanNode");
            foreach (Collider c in cl.Root.GetComponentsInChildren<Collider>(true))
            {
                // With its colliders removed, the copy neither blocks the raycasts here nor
                // collides with anything.
                Object.Destroy(c);
            }
            foreach (Renderer r in cl.Root.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers on the MapRadar and ScanNode layers are switched off, so those layers
                // don't show the copy.
                if (r.gameObject.layer == radar || r.gameObject.layer == scan)
                {
                    r.enabled = false;
                }
            }
            foreach (Light l in cl.Root.GetComponentsInChildren<Light>(true))
            {
                l.enabled = false;
            }
            foreach (AudioSource a in cl.Root.GetComponentsInChildren<AudioSource>(true))
            {
                // All audio sources are removed; the only sound is the single clip played below.
                Object.Destroy(a);
            }
            foreach (Animator an in cl.Root.GetComponentsInChildren<Animator>(true))
            {
                // Animation events are not fired, and the animator keeps animating even while off
                // screen.
                an.fireEvents = false;
                an.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }
            cl.Root.SetActive(true);
            // Only what's actually drawn: a copy with no enabled renderer is dropped.
            Renderer[] bodies = cl.Root.GetComponentsInChildren<Renderer>(false).Where(r => r.enabled).ToArray();
            if (bodies.Length == 0)
            {
                Object.Destroy(host);
                return null;
            }
            // Chest height from the renderers near the feet, clamped to a sensible band.
            Renderer[] near = bodies.Where(r => (r.bounds.center - feet).sqrMagnitude < 36f).ToArray();
            float top = feet.y + 1.2f;
            if (near.Length > 0)
            {
                Bounds box = near[0].bounds;
                foreach (Renderer r in near)
                {
                    box.Encapsulate(r.bounds);
                }
                // Takes 60% of the way up the combined box. A box spanning 0 to 2 m above the feet
                // gives 1.2 m, and the clamp keeps the result between 0.4 and 2.6 m above the
                // feet.
                top = Mathf.Lerp(box.min.y, box.max.y, 0.6f);
            }
            p.Chest = new Vector3(feet.x, Mathf.Clamp(top, feet.y + 0.4f, feet.y + 2.6f), feet.z);
            p.Born = Time.time;
            AudioClip voice = PickClip(prefab);
            if (voice != null)
            {
                // Plays once, 1 m above the feet, at volume 0.35, audible out to 30 m.
                Haunt.OneShot(feet + Vector3.up, voice, 0.35f, 30f);
            }
            return p;
        }

        /// <summary>
        /// The walking or idle AudioClip on the monster's AI, picked by field name; step/walk
        /// fields win over idle/ambient/creak ones. None gives silence.
        /// </summary>
        private static AudioClip PickClip(GameObject prefab)
        {
            // Reads the clip fields of the AI component through reflection. Names with step or
            // walk rank 3; idle, ambient or creak rank 2; any other name is skipped.
            EnemyAI ai = prefab.GetComponentInChildren<EnemyAI>(true);
            if (ai == null)
            {
                return null;
            }
            System.Type type = ai.GetType();
            AudioClip best = null;
            int bestRank = -1;
            foreach (var f in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
            {
                string name = f.Name.ToLowerInvariant();
                int rank = name.Contains("step") || name.Contains("walk") ? 3
                    : name.Contains("idle") || name.Contains("ambient") || name.Contains("creak") ? 2 : -1;
                // A field must beat the best rank so far, so the first usable field at the top
                // rank wins. A field whose value is null or an empty array doesn't raise the rank.
                if (rank < 0 || rank <= bestRank)
                {
                    continue;
                }
                object val = f.GetValue(ai);
                AudioClip clip = val as AudioClip;
                if (clip == null && val is AudioClip[] arr && arr.Length > 0)
                {
                    // For a clip array, one element is chosen at random.
                    clip = arr[Random.Range(0, arr.Length)];
                }
                if (clip != null)
                {
                    best = clip;
                    bestRank = rank;
                }
            }
            return best;
        }

        /// <summary>
        /// True for a held flashlight in use, or for an enabled helmet light.
        /// </summary>
        internal static bool LightOn(PlayerControllerB p)
        {
            if (p.currentlyHeldObjectServer is FlashlightItem f && f.isBeingUsed)
            {
                return true;
            }
            return p.helmetLight != null && p.helmetLight.enabled;
        }

        /// <summary>Why it ended, or null while it stands.</summary>
        internal string Tick(PlayerControllerB p)
        {
            // The checks run in a fixed order: nearness, then age, then the unwatched grace, then
            // gaze. A nearby copy therefore ends as "close" even while being stared at.
            Camera cam = p.gameplayCamera;
            Vector3 eye = cam.transform.position;
            float dist = Vector3.Distance(eye, Chest);
            if (dist < 8f)
            {
                return "close";
            }
            if (Time.time - Born > 20f)
            {
                return "time";
            }
            // Seen means the chest point or a point 0.6 m lower is within the viewport, with 5%
            // slack, and unblocked.
            bool seen = Haunt.InSight(cam, Chest, 1f) || Haunt.InSight(cam, Chest - Vector3.up * 0.6f, 1f);
            if (seen)
            {
                EverSeen = true;
                UnseenSince = -1f;
            }
            else if (UnseenSince < 0f)
            {
                UnseenSince = Time.time;
            }
            else if (Time.time - UnseenSince > (EverSeen ? 1f : 3f))
            {
                return EverSeen ? "looked away" : "never seen";
            }
            float angle = Vector3.Angle(cam.transform.forward, Chest - eye);
            // A lit gaze needs the copy seen and either aimed within 4°, or within 18° with a
            // light on and closer than 25 m.
            bool lit = seen && (angle < 4f || (LightOn(p) && angle < 18f && dist < 25f));
            LitFor = lit ? LitFor + Time.deltaTime : 0f;
            return LitFor >= 0.4f ? "lit" : null;
        }
    }
}
