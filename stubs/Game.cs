// Stand-in for the game's own types (GameNetcodeStuff and the global namespace): players, the
// round, items, monsters, doors, triggers and sounds. They hold the values the mod reads and do
// the little real work it relies on: a player's plain fall and landing, an item settling on its
// floor spot, the clock moving on. The patched methods are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId, actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory = true;
        public bool inSpecialInteractAnimation, inShockingMinigame, isClimbingLadder, isUnderwater, jetpackControls;
        public EnemyAI inAnimationWithEnemy;
        public float insanityLevel, maxInsanityLevel = 50f;
        public float fallValue, fallValueUncapped, jumpForce = 13f;
        public Vector3 externalForceAutoFade;
        public int currentFootstepSurfaceIndex;
        public Camera gameplayCamera;
        public CharacterController thisController;
        public AudioSource movementAudio;
        public Light helmetLight;
        public Sprite grabItemIcon;
        public GrabbableObject currentlyHeldObjectServer;
        public SkinnedMeshRenderer thisPlayerModel, thisPlayerModelLOD1, thisPlayerModelLOD2, thisPlayerModelArms;
        public Transform playerModelArmsMetarig;

        /// <summary>
        /// Only the position and, when asked, the yaw are set; allowInteractTrigger and
        /// enableController are ignored here, while the game's method uses them.
        /// </summary>
        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            transform.position = pos;
            if (withRotation) transform.eulerAngles = new Vector3(0f, rot, 0f);
        }

        // the game's plain fall: airborne, fallValue loses 38 a second; on reaching a floor it lands
        [MethodImpl(MethodImplOptions.NoInlining)]
        void Update()
        {
            if (thisController == null || isPlayerDead) return;
            var mask = StartOfRound.Instance != null ? StartOfRound.Instance.collidersAndRoomMaskAndDefault : -1;
            var feet = transform.position;
            if (thisController.isGrounded)
            {
                if (Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, 0.65f, mask, QueryTriggerInteraction.Ignore)) return;
                thisController.isGrounded = false;
                fallValue = fallValueUncapped = 0f;
            }
            fallValue -= 38f * Time.deltaTime;
            fallValueUncapped -= 38f * Time.deltaTime;
            var step = fallValue * Time.deltaTime;
            if (step < 0 && Physics.Raycast(feet + Vector3.up * 0.5f, Vector3.down, out var hit, 0.5f - step, mask, QueryTriggerInteraction.Ignore))
            {
                transform.position = hit.point;
                thisController.isGrounded = true;
                fallValue = fallValueUncapped = 0f;
                return;
            }
            transform.position = feet + Vector3.up * step;
        }
    }
}

public class Sprite : Object { }


public class FootstepSurface
{
    public string surfaceTag;
    public AudioClip[] clips;
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap, twoHanded;
    public GameObject spawnPrefab;
    public float verticalOffset;
    public Vector3 restingRotation;
}


public class AllItemsList : ScriptableObject { public List<Item> itemsList = new List<Item>(); }

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class SpawnableEnemyWithRarity { public EnemyType enemyType; public int rarity; }
public class SpawnableItemWithRarity { public Item spawnableItem; public int rarity; }

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public List<SpawnableItemWithRarity> spawnableScrap = new List<SpawnableItemWithRarity>();
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool isHeld, isPocketed, isHeldByEnemy, isBeingUsed, hasHitGround = true;
    public Transform parentObject;
    public float fallTime = 1f;
    public Vector3 targetFloorPosition, startFallingPosition;
    public PlayerControllerB playerHeldBy;

    // a held item goes with its holder's hand; a dropped one falls onto its floor spot
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Update()
    {
        if (parentObject != null) { transform.position = parentObject.position; return; }
        if (isHeld || fallTime >= 1f) return;
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime * 2f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f) hasHitGround = true;
    }
}

public class LungProp : GrabbableObject { }
public class FlashlightItem : GrabbableObject { }

public class WalkieTalkie : GrabbableObject
{
    public AudioSource thisAudio;
    public AudioClip[] startTransmissionSFX, stopTransmissionSFX;
}

public class EntranceTeleport : NetworkBehaviour { }
public class BreakerBox : NetworkBehaviour { }
public class SpawnSyncedObject : MonoBehaviour { public GameObject spawnPrefab; }
public class TerminalAccessibleObject : NetworkBehaviour { public bool isBigDoor; }
public class AnimatedObjectTrigger : NetworkBehaviour { public bool boolValue; }
public class AudioReverbTrigger : NetworkBehaviour { }

public class DoorLock : NetworkBehaviour
{
    internal bool isDoorOpened;
}

public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : NetworkBehaviour
{
    public string hoverTip;
    public Sprite hoverIcon;
    public bool interactable = true, oneHandedItemAllowed = true, twoHandedItemAllowed, holdInteraction, interactCooldown = true;
    public InteractEvent onInteract;
    public InteractEvent onInteractEarly;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText, subText;
    public int nodeType, minRange, maxRange, scrapValue;
    public bool requiresLineOfSight;
}

public class OcclusionCuller : MonoBehaviour
{
    Dictionary<Tile, List<Renderer>> tileRenderers = new Dictionary<Tile, List<Renderer>>();
    Dictionary<Tile, List<Light>> lightSources = new Dictionary<Tile, List<Light>>();
    Dictionary<Tile, List<ReflectionProbe>> reflectionProbes = new Dictionary<Tile, List<ReflectionProbe>>();
    public Transform TargetOverride;

    internal void Track(Tile t)
    {
        tileRenderers[t] = new List<Renderer>(t.GetComponentsInChildren<Renderer>(true));
        lightSources[t] = new List<Light>(t.GetComponentsInChildren<Light>(true));
        reflectionProbes[t] = new List<ReflectionProbe>(t.GetComponentsInChildren<ReflectionProbe>(true));
    }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;
    public AudioClip[] steelDoorCloseSFX, woodDoorCloseSFX;
    void Awake() => Instance = this;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    void Awake() => Instance = this;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance;
    public float normalizedTimeOfDay, lengthOfHours = 100f;
    public int numberOfHours = 18;
    void Awake() => Instance = this;
    void Update() => normalizedTimeOfDay = Mathf.Clamp01(normalizedTimeOfDay + Time.deltaTime / (lengthOfHours * numberOfHours));
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public PlayerControllerB localPlayerController;
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public int randomMapSeed;
    public bool shipIsLeaving, inShipPhase;
    public OcclusionCuller occlusionCuller;
    public int collidersAndRoomMask = (1 << 8) | (1 << 11), collidersAndRoomMaskAndDefault = 1 | (1 << 8) | (1 << 11);
    public FootstepSurface[] footstepSurfaces = new FootstepSurface[0];
    public AllItemsList allItemsList;
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }
}

public partial class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public RuntimeDungeon dungeonGenerator;
    public SelectableLevel currentLevel;
    public List<Light> allPoweredLights = new List<Light>();
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FinishGeneratingLevel() { }
}
