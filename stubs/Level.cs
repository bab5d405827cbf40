// Stand-in for the game's level generation: RoundManager.GenerateNewFloor lays out one small
// facility under y = -200 (rooms with floors, doorways, lamps, scrap, a spawned door, a level's
// monsters and scrap list, footstep and door sounds), spawns its synced objects and then calls
// FinishGeneratingLevel, as the game does. Shared by the example host and the tests.
using System.Linq;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;

public partial class RoundManager
{
    // a monster's AI with the walking sound the phantoms borrow
    class StandInMonster : EnemyAI { public AudioClip[] footstepSFX; }

    static readonly int RoomLayer = LayerMask.NameToLayer("Room");
    Transform prefabs;
    Dungeon dungeon;

    static AudioClip Clip(string name) => AudioClip.Create(name, 4410, 1, 44100, false);

    public void GenerateNewFloor()
    {
        prefabs = new GameObject("Prefabs").transform;
        prefabs.gameObject.SetActive(false);
        var sor = StartOfRound.Instance;
        sor.footstepSurfaces = new[] {
            new FootstepSurface { surfaceTag = "Concrete", clips = new[] { Clip("step concrete 1"), Clip("step concrete 2") } },
            new FootstepSurface { surfaceTag = "Metal", clips = new[] { Clip("step metal 1") } } };
        if (SoundManager.Instance != null)
        {
            SoundManager.Instance.steelDoorCloseSFX = new[] { Clip("steel door close") };
            SoundManager.Instance.woodDoorCloseSFX = new[] { Clip("wood door close") };
        }
        var bottle = Scrap("Bottle", false);
        var walkie = Scrap("Walkie-talkie", true);
        currentLevel = new SelectableLevel { PlanetName = "Stand-in" };
        currentLevel.spawnableScrap.Add(new SpawnableItemWithRarity { spawnableItem = bottle.itemProperties, rarity = 30 });
        sor.allItemsList = new AllItemsList();
        sor.allItemsList.itemsList.Add(bottle.itemProperties);
        foreach (var name in new[] { "Flowerman", "Crawler" })
            currentLevel.Enemies.Add(new SpawnableEnemyWithRarity { enemyType = Monster(name), rarity = 20 });

        dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
        dungeonGenerator = gameObject.AddComponent<RuntimeDungeon>();
        dungeonGenerator.Generator.CurrentDungeon = dungeon;
        var r0 = Room("Entrance", 0, 0, 10, 10, true);
        new GameObject("EntranceTeleport").AddComponent<EntranceTeleport>().transform.SetParent(r0.transform, false);
        var r1 = Room("Room1", 10, 0, 10, 10, true);
        var dead = Room("DeadEnd", 10, 9, 8, 8, true);
        var hall = Room("StraightHall", 21, 0, 12, 4, true);
        var r2 = Room("Room2", 32, 0, 10, 12, true);
        var corner = Room("CornerHall", 40, 0, 6, 6, true);
        var r3 = Room("Room3", 40, 7, 8, 8, false);
        dungeon.MainPathTiles.Add(r0);
        Join(r0, r1, 5, 0, Vector3.right);
        Join(r1, dead, 10, 5, Vector3.forward);
        Join(r1, hall, 15, 0, Vector3.right);
        var x = Join(hall, r2, 27, 0, Vector3.right);
        Join(r2, corner, 37, 0, Vector3.right);
        Join(corner, r3, 40, 3, Vector3.forward);

        // the hall's far end carries a frame that spawns a door
        var frame = new GameObject("DoorFrame");
        frame.transform.SetParent(x.transform, false);
        x.UsedDoorPrefabInstance = frame;
        var spawner = new GameObject("DoorSpawner").AddComponent<SpawnSyncedObject>();
        spawner.transform.SetParent(frame.transform, false);
        spawner.spawnPrefab = DoorPrefab();

        Place(bottle, 12, -2); Place(bottle, 11, 10); Place(bottle, 33, 3); Place(bottle, 41, 8); Place(walkie, 2, 2);
        foreach (var s in FindObjectsOfType<SpawnSyncedObject>())
        {
            var made = Instantiate(s.spawnPrefab, s.transform.position, s.transform.rotation);
            made.GetComponent<NetworkObject>()?.Spawn();
            var door = made.GetComponent<AnimatedObjectTrigger>();
            var lockOf = made.GetComponent<DoorLock>();
            var trigger = made.GetComponentInChildren<InteractTrigger>();
            if (door == null || trigger == null) continue;
            trigger.onInteract = new InteractEvent();
            trigger.onInteract.AddListener(_ => { door.boolValue = !door.boolValue; if (lockOf != null) lockOf.isDoorOpened = door.boolValue; });
        }
        sor.occlusionCuller = new GameObject("Culler").AddComponent<OcclusionCuller>();
        foreach (var t in dungeon.AllTiles) sor.occlusionCuller.Track(t);
        FinishGeneratingLevel();
    }

    Tile Room(string name, float x, float z, float sx, float sz, bool lamp)
    {
        var tile = new GameObject(name).AddComponent<Tile>();
        tile.transform.SetParent(dungeon.transform, false);
        tile.transform.position = new Vector3(x, -200f, z);
        tile.LocalBounds = new Bounds(new Vector3(0, 2, 0), new Vector3(sx, 4, sz));
        var floor = new GameObject("Floor") { layer = RoomLayer };
        floor.transform.SetParent(tile.transform, false);
        floor.transform.localPosition = new Vector3(0, -0.25f, 0);
        floor.AddComponent<BoxCollider>().size = new Vector3(sx, 0.5f, sz);
        if (lamp)
        {
            var root = new GameObject("Lamp") { tag = "PoweredLight" };
            root.transform.SetParent(tile.transform, false);
            root.transform.localPosition = new Vector3(0, 3.5f, 0);
            var anim = root.AddComponent<Animator>();
            // Unity's Animator exposes parameters read-only and takes them from its controller,
            // whereas this stub lets the list be assigned directly before SetBool is called.
            anim.parameters = new[] { new AnimatorControllerParameter { name = "on", type = AnimatorControllerParameterType.Bool } };
            anim.SetBool("on", true);
            var light = new GameObject("Light");
            light.transform.SetParent(root.transform, false);
            allPoweredLights.Add(light.AddComponent<Light>());
            light.AddComponent<HDAdditionalLightData>();
            var glow = new Material(Shader.Find("HDRP/Lit")) { name = "Lamp glow" };
            glow.SetColor("_EmissiveColor", new Color(4, 4, 3.6f));
            root.AddComponent<MeshRenderer>().sharedMaterials = new[] { glow };
        }
        dungeon.AllTiles.Add(tile);
        return tile;
    }

    static Doorway Door(Tile t, Vector3 at, Vector3 facing)
    {
        var d = new GameObject(t.name + " door " + t.UsedDoorways.Count).AddComponent<Doorway>();
        d.transform.SetParent(t.transform, false);
        d.transform.SetPositionAndRotation(at, Quaternion.LookRotation(facing, Vector3.up));
        d.Tile = t;
        t.UsedDoorways.Add(d);
        return d;
    }

    // doorways at one spot on two tiles, each facing out of its own; returns a's
    static Doorway Join(Tile a, Tile b, float x, float z, Vector3 outOfA)
    {
        var at = new Vector3(x, -200f, z);
        var da = Door(a, at, outOfA);
        var db = Door(b, at, -outOfA);
        da.ConnectedDoorway = db; db.ConnectedDoorway = da;
        return da;
    }

    GrabbableObject Scrap(string name, bool isWalkie)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        go.AddComponent<NetworkObject>();
        var g = isWalkie ? go.AddComponent<WalkieTalkie>() : go.AddComponent<GrabbableObject>();
        g.itemProperties = new Item { itemName = name, isScrap = !isWalkie, spawnPrefab = go, verticalOffset = 0.1f };
        if (g is WalkieTalkie w)
        {
            w.thisAudio = go.AddComponent<AudioSource>();
            w.startTransmissionSFX = new[] { Clip("walkie on") };
            w.stopTransmissionSFX = new[] { Clip("walkie off") };
        }
        var model = new GameObject("Model");
        model.transform.SetParent(go.transform, false);
        model.transform.localPosition = new Vector3(0, 0.15f, 0);
        // Unity's MeshRenderer has no localSize property and takes its extent from a mesh, so this
        // size is set on the stub's renderer alone.
        model.AddComponent<MeshRenderer>().localSize = new Vector3(0.2f, 0.3f, 0.2f);
        go.AddComponent<BoxCollider>().isTrigger = true;
        return g;
    }

    static void Place(GrabbableObject prefab, float x, float z)
    {
        var at = new Vector3(x, -200f, z);
        var g = Instantiate(prefab.gameObject, at, Quaternion.identity).GetComponent<GrabbableObject>();
        g.GetComponent<NetworkObject>().Spawn();
        g.targetFloorPosition = g.startFallingPosition = at;
    }

    EnemyType Monster(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabs, false);
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        body.transform.localPosition = new Vector3(0, 1, 0);
        body.AddComponent<MeshRenderer>().localSize = new Vector3(1, 2, 1);
        body.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
        var type = new EnemyType { enemyName = name, enemyPrefab = go };
        var ai = go.AddComponent<StandInMonster>();
        ai.enemyType = type;
        ai.footstepSFX = new[] { Clip(name + " step") };
        return type;
    }

    GameObject DoorPrefab()
    {
        var go = new GameObject("SteelDoor");
        go.transform.SetParent(prefabs, false);
        go.AddComponent<NetworkObject>();
        go.AddComponent<DoorLock>();
        go.AddComponent<AnimatedObjectTrigger>();
        var t = new GameObject("DoorTrigger") { layer = LayerMask.NameToLayer("InteractableObject"), tag = "InteractTrigger" };
        t.transform.SetParent(go.transform, false);
        var box = t.AddComponent<BoxCollider>();
        box.isTrigger = true; box.size = new Vector3(1.5f, 2.5f, 0.3f);
        t.AddComponent<InteractTrigger>();
        var leaf = new GameObject("Leaf");
        leaf.transform.SetParent(go.transform, false);
        leaf.AddComponent<MeshRenderer>().localSize = new Vector3(1.5f, 2.5f, 0.1f);
        return go;
    }
}
