// Stand-in for Unity's render pipeline parts (UnityEngine.Rendering and its HDRP namespace) and
// the particle system: value holders. HDCamera keeps a non-public isFirstFrame, as the real one does.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public class Volume : MonoBehaviour { }
    public class LensFlareComponentSRP : MonoBehaviour { }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData : MonoBehaviour
    {
        public float lightDimmer = 1f;
        public float volumetricDimmer = 1f;
    }
    public class HDAdditionalReflectionData : MonoBehaviour { }
    public class DecalProjector : MonoBehaviour { }
    public class LocalVolumetricFog : MonoBehaviour { }

    public class HDCamera
    {
        static readonly Dictionary<Camera, HDCamera> cams = new Dictionary<Camera, HDCamera>();
        internal bool isFirstFrame { get; set; }
        /// <summary>
        /// Cameras are cached by camera alone and xrMultipassId is ignored in this stub, unlike
        /// HDRP, which keeps a separate HDCamera for each XR pass of a camera.
        /// </summary>
        public static HDCamera GetOrCreate(Camera camera, int xrMultipassId = 0)
            => cams.TryGetValue(camera, out var c) ? c : cams[camera] = new HDCamera();
    }
}

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Box = 5 }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode;
        public Mesh mesh;
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float min, max;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { min = max = constant; curve = null; }
            public MinMaxCurve(float min, float max) { this.min = min; this.max = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { min = max = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }

        public struct Burst
        {
            public float time; public short count;
            public Burst(float time, short count) { this.time = time; this.count = count; }
        }

        // the modules' settings live on the system; a module is a view onto them, as in Unity
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal Burst[] bursts = new Burst[0];
        public bool isPlaying { get; private set; }
        public void Play() => isPlaying = true;
        /// <summary>
        /// Both arguments are ignored and only the flag clears in this stub, unlike Unity, where
        /// withChildren also stops child systems and StopEmittingAndClear removes the live
        /// particles.
        /// </summary>
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior how = ParticleSystemStopBehavior.StopEmitting) => isPlaying = false;
        internal T Get<T>(string k, T d = default) => values.TryGetValue(k, out var v) ? (T)v : d;

        public MainModule main => new MainModule { s = this };
        public EmissionModule emission => new EmissionModule { s = this };
        public ShapeModule shape => new ShapeModule { s = this };
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule { s = this };
        public NoiseModule noise => new NoiseModule { s = this };
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule { s = this };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = this };

        public struct MainModule
        {
            internal ParticleSystem s;
            /// <summary>
            /// A setting never set reads as its type's default in this stub, so loop and
            /// playOnAwake read false and duration reads 0. A new Unity particle system instead
            /// loops, plays on awake and lasts 5 seconds; only maxParticles keeps Unity's 1000.
            /// </summary>
            public bool loop { get => s.Get<bool>("loop"); set => s.values["loop"] = value; }
            public bool playOnAwake { get => s.Get<bool>("playOnAwake"); set => s.values["playOnAwake"] = value; }
            public float duration { get => s.Get<float>("duration"); set => s.values["duration"] = value; }
            public MinMaxCurve startLifetime { get => s.Get<MinMaxCurve>("startLifetime"); set => s.values["startLifetime"] = value; }
            public MinMaxCurve startSpeed { get => s.Get<MinMaxCurve>("startSpeed"); set => s.values["startSpeed"] = value; }
            public MinMaxCurve startSize { get => s.Get<MinMaxCurve>("startSize"); set => s.values["startSize"] = value; }
            public bool startRotation3D { get => s.Get<bool>("startRotation3D"); set => s.values["startRotation3D"] = value; }
            public MinMaxCurve startRotationX { get => s.Get<MinMaxCurve>("startRotationX"); set => s.values["startRotationX"] = value; }
            public MinMaxCurve startRotationY { get => s.Get<MinMaxCurve>("startRotationY"); set => s.values["startRotationY"] = value; }
            public MinMaxCurve startRotationZ { get => s.Get<MinMaxCurve>("startRotationZ"); set => s.values["startRotationZ"] = value; }
            public MinMaxCurve gravityModifier { get => s.Get<MinMaxCurve>("gravityModifier"); set => s.values["gravityModifier"] = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.Get<ParticleSystemSimulationSpace>("simulationSpace"); set => s.values["simulationSpace"] = value; }
            public int maxParticles { get => s.Get("maxParticles", 1000); set => s.values["maxParticles"] = value; }
            public ParticleSystemCullingMode cullingMode { get => s.Get<ParticleSystemCullingMode>("cullingMode"); set => s.values["cullingMode"] = value; }
        }

        public struct EmissionModule
        {
            internal ParticleSystem s;
            public MinMaxCurve rateOverTime { get => s.Get<MinMaxCurve>("rateOverTime"); set => s.values["rateOverTime"] = value; }
            public void SetBursts(Burst[] b) => s.bursts = b;
        }

        public struct ShapeModule
        {
            internal ParticleSystem s;
            /// <summary>
            /// An unset shapeType reads as Sphere and an unset radius as 0 in this stub, unlike a
            /// new Unity system, whose shape starts as a cone of radius 1.
            /// </summary>
            public ParticleSystemShapeType shapeType { get => s.Get<ParticleSystemShapeType>("shapeType"); set => s.values["shapeType"] = value; }
            public float radius { get => s.Get<float>("radius"); set => s.values["radius"] = value; }
            public Vector3 scale { get => s.Get<Vector3>("scale"); set => s.values["scale"] = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get<bool>("vel.enabled"); set => s.values["vel.enabled"] = value; }
            public ParticleSystemSimulationSpace space { get => s.Get<ParticleSystemSimulationSpace>("vel.space"); set => s.values["vel.space"] = value; }
            public MinMaxCurve x { get => s.Get<MinMaxCurve>("vel.x"); set => s.values["vel.x"] = value; }
            public MinMaxCurve y { get => s.Get<MinMaxCurve>("vel.y"); set => s.values["vel.y"] = value; }
            public MinMaxCurve z { get => s.Get<MinMaxCurve>("vel.z"); set => s.values["vel.z"] = value; }
        }

        public struct NoiseModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get<bool>("noise.enabled"); set => s.values["noise.enabled"] = value; }
            public MinMaxCurve strength { get => s.Get<MinMaxCurve>("noise.strength"); set => s.values["noise.strength"] = value; }
            public float frequency { get => s.Get<float>("noise.frequency"); set => s.values["noise.frequency"] = value; }
            public MinMaxCurve scrollSpeed { get => s.Get<MinMaxCurve>("noise.scrollSpeed"); set => s.values["noise.scrollSpeed"] = value; }
        }

        public struct RotationOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get<bool>("rot.enabled"); set => s.values["rot.enabled"] = value; }
            public bool separateAxes { get => s.Get<bool>("rot.separateAxes"); set => s.values["rot.separateAxes"] = value; }
            public MinMaxCurve x { get => s.Get<MinMaxCurve>("rot.x"); set => s.values["rot.x"] = value; }
            public MinMaxCurve y { get => s.Get<MinMaxCurve>("rot.y"); set => s.values["rot.y"] = value; }
            public MinMaxCurve z { get => s.Get<MinMaxCurve>("rot.z"); set => s.values["rot.z"] = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem s;
            public bool enabled { get => s.Get<bool>("size.enabled"); set => s.values["size.enabled"] = value; }
            public MinMaxCurve size { get => s.Get<MinMaxCurve>("size.size"); set => s.values["size.size"] = value; }
        }
    }
}
