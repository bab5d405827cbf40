// The host's part, with the stand-ins: the config path and the loaded mods as BepInEx has them,
// the game stand-in with a host, the local player and one crewmate, the plug-in loaded as BepInEx
// loads it, a level laid out, and the frames run as the commands ask.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using DunGen;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

namespace Anomalies.Example
{
    /// <summary>
    /// Builds a whole playable scene in its constructor and answers one text command at a time
    /// through Run. Every movement command advances the world only by calling Host.Frame.
    /// </summary>
    public class Session
    {
        /// <summary>
        /// Each Host.Frame call advances 1/60 s, so Step(1) runs 60 frames and Walk moves 4/60 ≈
        /// 0.067 m per frame.
        /// </summary>
        public const float Fps = 60f;
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll in the constructor removes whatever an
        /// earlier Session patched under it before Plugin is added again.
        /// </summary>
        public const string Guid = "zenlebex.lethalcompany.anomalies";
        /// <summary>
        /// Me is client 0 and the local player; Crew is client 1.
        /// </summary>
        public readonly PlayerControllerB Me, Crew;

        /// <summary>
        /// The order matters. Global state is reset first so a second Session in the same process
        /// starts clean. The network manager, managers and players come next. Plugin is added only
        /// once StartOfRound knows both players and the local controller. The floor is then
        /// generated, and 0.1 s (6 frames) is run. With modMenu false, the mod menu's id is left
        /// out of PluginInfos.
        /// </summary>
        public Session(string workDir, int seed, bool modMenu = true)
        {
            Host.Reset();
            new Harmony(Guid).UnpatchAll(Guid);
            // Same seed, same Unity random sequence, so runs can be repeated.
            UnityEngine.Random.InitState(seed);
            ModMenu.MenuApi.Entries.Clear();
            AudioSource.Played.Clear();
            Paths.ConfigPath = Path.Combine(workDir, "BepInEx", "config");
            Chainloader.PluginInfos.Clear();
            if (modMenu) Chainloader.PluginInfos[MenuHooks.ModMenuGuid] = new PluginInfo();

            var nm = new GameObject("NetworkManager").AddComponent<NetworkManager>();
            // Listening as host and server sends Net's messages down the server branches that send
            // to all.
            nm.IsListening = nm.IsServer = nm.IsHost = true;
            // These two ids match the playerClientId given to Me and Crew below.
            nm.ConnectedClientsIds.AddRange(new ulong[] { 0, 1 });
            NetworkManager.Singleton = nm;
            var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
            new GameObject("TimeOfDay").AddComponent<TimeOfDay>();
            new GameObject("SoundManager").AddComponent<SoundManager>();
            var sor = new GameObject("StartOfRound").AddComponent<StartOfRound>();
            sor.randomMapSeed = seed;
            Me = Player(0, "You", new Vector3(-2, -200, 0));
            Crew = Player(1, "Crewmate", new Vector3(-2, -200, 3));
            sor.allPlayerScripts = new[] { Me, Crew };
            // Both references point at Me; LoopRoom takes the local player from
            // GameNetworkManager.
            sor.localPlayerController = gnm.localPlayerController = Me;

            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            // The level exists before the first frame is run.
            new GameObject("RoundManager").AddComponent<RoundManager>().GenerateNewFloor();
            Step(0.1f);
        }

        /// <summary>
        /// Builds a networked player with a grounded controller, a model with spine and arms, two
        /// LOD renderers, a camera 1.6 m up with its helmet light off and an arm rig, then
        /// teleports it to the given point facing yaw 90 (+x).
        /// </summary>
        static PlayerControllerB Player(ulong id, string name, Vector3 at)
        {
            var go = new GameObject("Player " + name);
            go.AddComponent<NetworkObject>().Spawn();
            var p = go.AddComponent<PlayerControllerB>();
            p.playerClientId = p.actualClientId = id;
            p.playerUsername = name;
            p.thisController = go.AddComponent<CharacterController>();
            p.thisController.isGrounded = true;
            p.movementAudio = go.AddComponent<AudioSource>();
            var model = Part("ScavengerModel", go.transform, Vector3.zero);
            p.thisPlayerModel = model.gameObject.AddComponent<SkinnedMeshRenderer>();
            // These bounds (0.6 × 2 × 0.6 m) are what Look tests against the camera frustum.
            p.thisPlayerModel.localSize = new Vector3(0.6f, 2f, 0.6f);
            p.thisPlayerModel.enabled = id != 0;      // your own body is not drawn for you
            var spine = Part("spine", model, new Vector3(0, 1.1f, 0));
            Part("arm.L", spine, new Vector3(-0.3f, 0.3f, 0));
            Part("arm.R", spine, new Vector3(0.3f, 0.3f, 0));
            p.thisPlayerModelLOD1 = Part("LOD1", model, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            p.thisPlayerModelLOD2 = Part("LOD2", model, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            var cam = Part("Camera", go.transform, new Vector3(0, 1.6f, 0));
            p.gameplayCamera = cam.gameObject.AddComponent<Camera>();
            p.helmetLight = Part("HelmetLight", cam, Vector3.zero).gameObject.AddComponent<Light>();
            p.helmetLight.enabled = false;
            p.playerModelArmsMetarig = Part("ArmsMetarig", cam, new Vector3(0, -0.3f, 0.3f));
            p.thisPlayerModelArms = Part("Arms", p.playerModelArmsMetarig, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            p.TeleportPlayer(at, true, 90f);
            return p;
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new transform in the parent's space,
        /// so local is an offset from the parent.
        /// </summary>
        static Transform Part(string name, Transform parent, Vector3 local)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        /// <summary>Runs the frames for so many seconds.</summary>
        public void Step(float seconds, Func<bool> until = null)
        {
            // Runs round(seconds × 60) frames, checking until before each frame and stopping as
            // soon as it returns true. For example, Step(0.1f) runs 6 frames, while anything under
            // about 0.0083 s runs none.
            for (int i = Mathf.RoundToInt(seconds * Fps); i > 0 && !(until?.Invoke() ?? false); i--)
                Host.Frame(1f / Fps);
        }

        // face that way and walk there, forward at 4 m/s
        public void Walk(PlayerControllerB p, float dx, float dz)
        {
            // Atan2(dx, dz) gives the yaw: walk 0 1 faces 0° (+z), and walk 1 0 faces 90° (+x).
            p.transform.eulerAngles = new Vector3(0, Mathf.Atan2(dx, dz) * Mathf.Rad2Deg, 0);
            float left = new Vector2(dx, dz).magnitude;
            // Walk 1 0 takes 15 frames of 0.0667 m, and the last step is whatever remains. A zero
            // distance runs no frames but still sets the facing.
            while (left > 1e-4f)
            {
                float step = Mathf.Min(4f / Fps, left);
                // Flattening forward keeps the walk horizontal even if the transform is pitched.
                var fwd = p.transform.forward; fwd.y = 0;
                p.transform.position += fwd.normalized * step;
                left -= step;
                Host.Frame(1f / Fps);
            }
        }

        /// <summary>Jumps and runs the frames until landed; returns the seconds in the air.</summary>
        public float Jump()
        {
            // Waits at most 10 s (600 frames) for landing. If the player never lands, about 10 is
            // returned.
            Me.fallValue = Me.fallValueUncapped = Me.jumpForce;
            Me.thisController.isGrounded = false;
            float t0 = Time.time;
            Step(10f, () => Me.thisController.isGrounded);
            return Time.time - t0;
        }

        /// <summary>
        /// An interactable trigger within 2 m of the feet wins over any item. Only when none is
        /// near is the nearest unheld item within 2 m picked up, and only with empty hands.
        /// </summary>
        string Use()
        {
            var feet = Me.transform.position;
            var trigger = UnityEngine.Object.FindObjectsOfType<InteractTrigger>()
                .Where(t => t.interactable && Vector3.Distance(t.transform.position, feet) < 2f)
                .OrderBy(t => Vector3.Distance(t.transform.position, feet)).FirstOrDefault();
            if (trigger != null)
            {
                // Without a handler the trigger is still reported as used.
                trigger.onInteract?.Invoke(Me);
                return "used " + trigger.name + " of " + trigger.transform.parent?.name;
            }
            var item = UnityEngine.Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => !g.isHeld && Vector3.Distance(g.transform.position, feet) < 2f)
                .OrderBy(g => Vector3.Distance(g.transform.position, feet)).FirstOrDefault();
            if (item == null || Me.currentlyHeldObjectServer != null) return "nothing to use";
            item.isHeld = true; item.playerHeldBy = Me;
            // The held item follows the camera.
            item.parentObject = Me.gameplayCamera.transform;
            Me.currentlyHeldObjectServer = item;
            return "picked up " + item.itemProperties.itemName;
        }

        /// <summary>
        /// The item is let go 0.5 m ahead of and 1 m above the feet. A downward 10 m raycast that
        /// ignores triggers sets its floor target; with no hit the target is the start point.
        /// fallTime 0 and hasHitGround false make it fall between the two.
        /// </summary>
        string Drop()
        {
            var item = Me.currentlyHeldObjectServer;
            if (item == null) return "holding nothing";
            item.isHeld = false; item.playerHeldBy = null; item.parentObject = null;
            Me.currentlyHeldObjectServer = null;
            var from = Me.transform.position + Me.transform.forward * 0.5f + Vector3.up;
            item.transform.position = from;
            item.startFallingPosition = from;
            item.targetFloorPosition = Physics.Raycast(from, Vector3.down, out var hit, 10f, -1, QueryTriggerInteraction.Ignore) ? hit.point : from;
            item.fallTime = 0f; item.hasHitGround = false;
            return "dropped " + item.itemProperties.itemName;
        }

        /// <summary>
        /// With no argument, lists the Anomalies tab. Otherwise the longest label that prefixes the
        /// text, ignoring case, is chosen, so a label such as "Laps" cannot capture "Laps Max". The
        /// remainder is trimmed and passed on, an empty one as null; a null answer prints nothing.
        /// </summary>
        string Menu(string rest)
        {
            var tab = ModMenu.MenuApi.Entries.Where(e => e.Tab == "Anomalies").ToList();
            if (rest.Length == 0)
                return string.Join("\n", tab.Select(e => $"{e.Label} [{e.Kind}] {e.Shown} - {e.Doc}"));
            var entry = tab.OrderByDescending(e => e.Label.Length).FirstOrDefault(e => rest.StartsWith(e.Label, StringComparison.OrdinalIgnoreCase));
            if (entry == null) return "no entry " + rest;
            var value = rest.Substring(entry.Label.Length).Trim();
            return entry.Use(value.Length > 0 ? value : null) ?? "";
        }

        string Where()
        {
            var p = Me.transform.position;
            // Prints "no room" when no tile is found at the feet.
            var tile = Haunt.TileAt(p);
            return $"at {p} facing {Me.transform.eulerAngles.y:F0}, in {(tile != null ? tile.name : "no room")}, " +
                   $"holding {(Me.currentlyHeldObjectServer != null ? Me.currentlyHeldObjectServer.itemProperties.itemName : "nothing")}, " +
                   $"insanity {Me.insanityLevel:F0}/{Me.maxInsanityLevel:F0}";
        }

        // The renderer's part: what is in your camera's view within 30 m (walls are not modelled).
        string Look()
        {
            // Lists enabled renderers within 30 m of the camera whose bounds touch its frustum,
            // nearest first. Each is named as the first match of: item, player, lamp (light data
            // below it inside a Tile), or else its root object's name. Me's own body is disabled
            // and so never listed.
            var cam = Me.gameplayCamera;
            var planes = GeometryUtility.CalculateFrustumPlanes(cam);
            var seen = UnityEngine.Object.FindObjectsOfType<Renderer>()
                .Where(r => r.enabled && Vector3.Distance(r.bounds.center, cam.transform.position) <= 30f && GeometryUtility.TestPlanesAABB(planes, r.bounds))
                .OrderBy(r => Vector3.Distance(r.bounds.center, cam.transform.position))
                .Select(r =>
                {
                    var item = r.GetComponentInParent<GrabbableObject>();
                    var player = r.GetComponentInParent<PlayerControllerB>();
                    var light = r.GetComponentInChildren<HDAdditionalLightData>();
                    var room = r.GetComponentInParent<Tile>();
                    var what = item != null ? "item " + item.itemProperties.itemName
                        : player != null ? "player " + player.playerUsername
                        : light != null && room != null ? $"lamp of {room.name}, dimmer {light.lightDimmer:F2},"
                        : r.transform.root.name;
                    return $"{what} at {r.bounds.center}";
                }).ToList();
            return seen.Count > 0 ? string.Join("\n", seen) : "nothing in view";
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on any system locale.
        /// </summary>
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>One command line; returns what it answers.</summary>
        public string Run(string line)
        {
            // Empty lines answer nothing.
            var w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return "";
            switch (w[0])
            {
                // DX and DZ are metres along world x and z.
                case "walk": Walk(Me, F(w[1]), F(w[2])); return "";
                case "crew": Walk(Crew, F(w[1]), F(w[2])); return "";
                // Turns by DEG and runs one frame so the new facing is seen by Update code.
                case "turn": Me.transform.eulerAngles += new Vector3(0, F(w[1]), 0); Step(1f / Fps); return "";
                case "jump": return $"landed after {Jump():F2} s";
                case "wait": Step(F(w[1])); return "";
                case "use": return Use();
                case "drop": return Drop();
                // The rest is cut from the whole line rather than from the split words, since
                // labels and values may hold spaces.
                case "menu": return Menu(line.Trim().Substring(4).Trim());
                case "where": return Where();
                case "look": return Look();
                default: return "commands: walk DX DZ, turn DEG, jump, crew DX DZ, wait S, use, drop, menu [LABEL [VALUE]], where, look";
            }
        }
    }
}
