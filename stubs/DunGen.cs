// Stand-in for DunGen, the dungeon generator the game uses: the tiles, doorways and dungeon that
// a level is made of, holding the values the mod reads.
using System.Collections.Generic;
using UnityEngine;

namespace DunGen
{
    public class Tile : MonoBehaviour
    {
        public Bounds LocalBounds;
        public List<Doorway> UsedDoorways = new List<Doorway>();
        // DunGen's bounds are in world space
        public Bounds Bounds => new Bounds(transform.TransformPoint(LocalBounds.center), LocalBounds.size);
    }

    public class GameObjectWeight
    {
        public GameObject GameObject;
        public float Weight = 1f;
    }

    public class Doorway : MonoBehaviour
    {
        public Tile Tile;
        public Doorway ConnectedDoorway;
        public GameObject UsedDoorPrefabInstance;
        public List<GameObjectWeight> BlockerPrefabWeights = new List<GameObjectWeight>();
        public Vector3 BlockerPrefabPositionOffset, BlockerPrefabRotationOffset;
        public bool AvoidRotatingBlockerPrefab;
    }

    public class DungeonFlow : Object { }

    public class Dungeon : MonoBehaviour
    {
        public List<Tile> AllTiles = new List<Tile>();
        public List<Tile> MainPathTiles = new List<Tile>();
        public DungeonFlow DungeonFlow;
    }

    public class DungeonGenerator
    {
        public Dungeon CurrentDungeon;
    }

    public class RuntimeDungeon : MonoBehaviour
    {
        public DungeonGenerator Generator = new DungeonGenerator();
    }
}
