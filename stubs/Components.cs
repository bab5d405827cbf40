// Stand-in for Unity's built-in components (UnityEngine): box-collider physics, a perspective
// camera, renderers and materials, lights, animators, audio, particle systems, GUI, textures,
// layers, and the AI, Audio and Events parts. Value holders doing only the work the mod needs.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        /// <summary>
        /// Colliders other than BoxCollider never report a ray hit or an overlap in this stub,
        /// whereas Unity tests every collider shape.
        /// </summary>
        internal virtual bool Ray(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal) { dist = 0; normal = default; return false; }
        internal virtual bool Overlaps(Vector3 p, float r) => false;
    }

    public class CharacterController : Component
    {
        /// <summary>
        /// A plain field here that the stub never updates; in Unity isGrounded is read-only and set
        /// by the last Move.
        /// </summary>
        public bool isGrounded;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // the box in its own frame: ray by the slab test
        internal override bool Ray(Vector3 o, Vector3 d, float max, out float dist, out Vector3 normal)
        {
            dist = 0; normal = default;
            var inv = Quaternion.Inverse(transform.rotation);
            var s = Vector3.Scale(transform.lossyScale, size) * 0.5f;
            var lo = inv * (o - transform.TransformPoint(center));
            var ld = inv * d;
            float t0 = 0f, t1 = max; int axis = -1; float sign = 0;
            for (int i = 0; i < 3; i++)
            {
                if (Mathf.Abs(ld[i]) < 1e-8f) { if (lo[i] < -s[i] || lo[i] > s[i]) return false; continue; }
                float a = (-s[i] - lo[i]) / ld[i], b = (s[i] - lo[i]) / ld[i];
                float sg = -1f;
                if (a > b) { var k = a; a = b; b = k; sg = 1f; }
                if (a > t0) { t0 = a; axis = i; sign = sg; }
                if (b < t1) t1 = b;
                if (t0 > t1) return false;
            }
            if (axis < 0) return false;   // starts inside the box
            var n = Vector3.zero; n[axis] = sign;
            dist = t0; normal = transform.rotation * n;
            return true;
        }

        internal override bool Overlaps(Vector3 p, float r)
        {
            var s = Vector3.Scale(transform.lossyScale, size) * 0.5f;
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.TransformPoint(center));
            var q = new Vector3(Mathf.Clamp(l.x, -s.x, s.x), Mathf.Clamp(l.y, -s.y, s.y), Mathf.Clamp(l.z, -s.z, s.z));
            return (q - l).sqrMagnitude <= r * r;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        static IEnumerable<Collider> Live(int mask, QueryTriggerInteraction q) => Host.colliders.Where(c =>
            !c.destroyed && c.enabled && c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
            && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
        {
            dir = dir.normalized;
            var hits = new List<RaycastHit>();
            foreach (var c in Live(mask, q))
                if (c.Ray(origin, dir, max, out var d, out var n))
                    hits.Add(new RaycastHit { point = origin + dir * d, normal = n, distance = d, collider = c });
            // Sorted nearest first here; Unity's RaycastAll gives hits in no guaranteed order.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, out RaycastHit hit, float max, int mask, QueryTriggerInteraction q)
        {
            var all = RaycastAll(origin, dir, max, mask, q);
            hit = all.FirstOrDefault();
            return all.Length > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 dir, float max, int mask, QueryTriggerInteraction q)
            => Raycast(origin, dir, out _, max, mask, q);

        public static bool Linecast(Vector3 from, Vector3 to, int mask, QueryTriggerInteraction q)
            => Raycast(from, to - from, (to - from).magnitude, mask, q);

        public static bool CheckSphere(Vector3 p, float r, int mask, QueryTriggerInteraction q)
            => Live(mask, q).Any(c => c.Overlaps(p, r));
    }

    public struct LayerMask
    {
        static readonly string[] names = { "Default", "TransparentFX", "Ignore Raycast", "Player", "Water", "UI", "Props", "HelmetVisor",
            "Room", "InteractableObject", "Foliage", "Colliders", "PhysicsObject", "Triggers", "MapRadar", "NavigationSurface", "RoomLight", "Anomaly", "LineOfSight", "Enemies", "PlayerRagdoll", "MapHazards", "ScanNode" };
        public static int NameToLayer(string name) => Array.IndexOf(names, name);
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// These defaults differ from a new Unity camera, which starts at 60 degrees, 0.3 near and
        /// 1000 far.
        /// </summary>
        public float fieldOfView = 66f;
        public float aspect = 16f / 9f;
        public float nearClipPlane = 0.1f, farClipPlane = 400f;

        public Vector3 WorldToViewportPoint(Vector3 p)
        {
            var v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float t = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * Mathf.Max(v.z, 1e-5f);
            return new Vector3(0.5f + 0.5f * v.x / (t * aspect), 0.5f + 0.5f * v.y / t, v.z);
        }
    }

    public static class GeometryUtility
    {
        public static Plane[] CalculateFrustumPlanes(Camera cam)
        {
            var tr = cam.transform;
            float v = cam.fieldOfView * 0.5f, h = Mathf.Atan(Mathf.Tan(v * Mathf.Deg2Rad) * cam.aspect) * Mathf.Rad2Deg;
            Vector3 P(float yaw, float pitch, Vector3 n) => tr.rotation * (Quaternion.Euler(pitch, yaw, 0) * n);
            var eye = tr.position;
            return new[]
            {
                new Plane(P(-h, 0, Vector3.right), eye), new Plane(P(h, 0, Vector3.left), eye),
                new Plane(P(0, v, Vector3.up), eye), new Plane(P(0, -v, Vector3.down), eye),
                new Plane(tr.forward, eye + tr.forward * cam.nearClipPlane), new Plane(-tr.forward, eye + tr.forward * cam.farClipPlane),
            };
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (var p in planes)
            {
                var far = new Vector3(p.normal.x >= 0 ? b.max.x : b.min.x, p.normal.y >= 0 ? b.max.y : b.min.y, p.normal.z >= 0 ? b.max.z : b.min.z);
                if (p.GetDistanceToPoint(far) < 0) return false;
            }
            return true;
        }
    }

    public static class Screen { public static int width = 1920, height = 1080; }

    // ---- drawing

    public class Mesh : Object { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class LODGroup : Component { }
    public class LensFlare : Behaviour { }
    public class ReflectionProbe : Behaviour { }

    public class Shader : Object
    {
        static readonly List<string> ids = new List<string>();
        public static int PropertyToID(string name)
        {
            if (!ids.Contains(name)) ids.Add(name);
            return ids.IndexOf(name);
        }
        /// <summary>
        /// Gives a shader for any name, where Unity returns null for one it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public Shader shader;
        public int renderQueue = 2000;
        public bool enableInstancing;
        public Material(Shader shader)
        {
            this.shader = shader;
            // Only these two colour properties exist on every material here, whatever the shader,
            // so HasProperty is false for all others; in Unity the shader decides.
            foreach (var p in new[] { "_BaseColor", "_EmissiveColor" }) colors[Shader.PropertyToID(p)] = Color.black;
        }
        public Material(Material source)
        {
            shader = source.shader; renderQueue = source.renderQueue; name = source.name;
            colors = new Dictionary<int, Color>(source.colors);
        }
        public bool HasProperty(int id) => colors.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : default;
        public void SetColor(int id, Color c) => colors[id] = c;
        public void SetColor(string name, Color c) => SetColor(Shader.PropertyToID(name), c);
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, Color> colors = new Dictionary<int, Color>();
        public void SetColor(int id, Color c) => colors[id] = c;
        public Color GetColor(int id) => colors.TryGetValue(id, out var c) ? c : default;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        /// <summary>
        /// Stands in for the mesh: bounds is centred on the transform's position with size
        /// lossyScale times this, ignoring rotation, where Unity gives the world box of the actual
        /// mesh.
        /// </summary>
        public Vector3 localSize = Vector3.one;
        readonly Dictionary<int, Dictionary<int, Color>> blocks = new Dictionary<int, Dictionary<int, Color>>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        // As in the engine, a renderer under an inactive object has empty bounds at the origin.
        public Bounds bounds => gameObject.activeInHierarchy ? new Bounds(transform.position, Vector3.Scale(transform.lossyScale, localSize)) : default;
        public void GetPropertyBlock(MaterialPropertyBlock b, int slot)
            => b.colors = blocks.TryGetValue(slot, out var c) ? new Dictionary<int, Color>(c) : new Dictionary<int, Color>();
        public void SetPropertyBlock(MaterialPropertyBlock b, int slot)
        {
            if (b == null) blocks.Remove(slot);
            else blocks[slot] = new Dictionary<int, Color>(b.colors);
        }
        /// <summary>The colour a slot shows: its property block over its material.</summary>
        public Color ShownColor(int slot, int id)
            => blocks.TryGetValue(slot, out var b) && b.TryGetValue(id, out var c) ? c : sharedMaterials[slot].GetColor(id);
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen; }

    public class Light : Behaviour
    {
        public float intensity = 1f;
        public float range = 10f;
    }

    public class Texture2D : Object
    {
        public readonly int width, height;
        readonly Color[] pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public void Apply() { }
    }

    public static class GUI
    {
        public static Color color = Color.white;
        public static int depth;
        /// <summary>What OnGUI drew this frame, for a host to look at.</summary>
        public static readonly List<(Rect rect, Texture2D tex, Color color)> Drawn = new List<(Rect, Texture2D, Color)>();
        public static void DrawTexture(Rect r, Texture2D t) => Drawn.Add((r, t, color));
    }

    // ---- animation

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; }
    public struct AnimatorStateInfo { public int fullPathHash; public float normalizedTime; }

    public class Animator : Behaviour
    {
        public bool fireEvents = true;
        public AnimatorCullingMode cullingMode;
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public int layerCount = 1;
        Dictionary<string, bool> bools = new Dictionary<string, bool>();
        AnimatorStateInfo[] states = new AnimatorStateInfo[4];
        public void SetBool(string name, bool v) => bools[name] = v;
        public bool GetBool(string name) => bools.TryGetValue(name, out var v) && v;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => states[layer];
        public void Play(int hash, int layer, float t) => states[layer] = new AnimatorStateInfo { fullPathHash = hash, normalizedTime = t };
        /// <summary>
        /// Does nothing here; in Unity Update advances the animator by dt, so in this stub
        /// normalizedTime stays where Play set it.
        /// </summary>
        public void Update(float dt) { }
    }

    public class Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    }

    // ---- audio

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        float[] data;
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = samples, channels = channels, frequency = frequency, data = new float[samples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        /// <summary>Every one-shot played, by any source, for a host to hear.</summary>
        public static readonly List<(AudioSource source, AudioClip clip, Vector3 at)> Played = new List<(AudioSource, AudioClip, Vector3)>();
        public AudioClip clip;
        public bool loop, playOnAwake = true, isPlaying;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f, spread;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        AnimationCurve rolloff;
        /// <summary>
        /// Only sets the flag; unlike Unity, isPlaying stays true until Stop, even after a
        /// non-looping clip would have ended.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// volumeScale is ignored here; the log keeps the clip and the source's position at the
        /// time of the call.
        /// </summary>
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) => Played.Add((this, c, transform.position));
        /// <summary>
        /// One curve is kept for all curve types here, so setting one replaces the others; Unity
        /// keeps each type's curve apart.
        /// </summary>
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => rolloff = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => rolloff;
    }
    public class AudioLowPassFilter : Behaviour { }
    public class AudioHighPassFilter : Behaviour { }
    public class AudioReverbFilter : Behaviour { }
    public class AudioEchoFilter : Behaviour { }
    public class AudioDistortionFilter : Behaviour { }
    public class AudioChorusFilter : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { public Vector3 position; }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        // the stand-in level has no nav mesh
        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask) { hit = default; return false; }
    }
}

namespace UnityEngine.Events
{
    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<Action> calls = new List<Action>();
        public void AddListener(Action a) => calls.Add(a);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T> : UnityEventBase
    {
        readonly List<Action<T>> calls = new List<Action<T>>();
        public void AddListener(Action<T> a) => calls.Add(a);
        public void Invoke(T arg) { foreach (var c in calls.ToArray()) c(arg); }
    }
}
