/*
 * Base for anomalies bound to one dungeon tile. Make creates the effect's object in the dungeon's
 * scene and records the tile and its bounds. Subclasses say whether they are forced, and IsAwake
 * decides from that and the in-game hour whether the effect may act.
 */
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Anomalies;

// An anomaly in one room of the building. Its object lives in the dungeon's scene, so it goes
// when the round ends.

internal abstract class RoomEffect : MonoBehaviour {
    internal Tile Real;
    internal Bounds RealBounds; // measured once, when made

    protected abstract bool Forced { get; }

    // A quarter metre in from the walls, so a stand in the doorway does not count
    internal bool InRoom(Vector3 feet) {
        var b = RealBounds;
        // Shrinking the size by 0.5 takes 0.25 m off each side, and the test point is half a metre
        // above the feet.
        b.Expand(new Vector3(-0.5f, 0f, -0.5f));
        return b.Contains(feet + Vector3.up * 0.5f);
    }

    internal bool IsAwake => Forced || Clock() >= Plugin.NotBeforeHour.Value;

    protected static float Clock() {
        var tod = TimeOfDay.Instance;
        // Six plus the elapsed share of the day's hours: halfway through an 18-hour day gives 15.
        // With no time-of-day object it gives 0.
        return tod == null ? 0f : 6f + tod.normalizedTimeOfDay * tod.numberOfHours;
    }

    // The host's clock; local clock when there is no connection (main menu, single player)
    protected static float NetTime() {
        var nm = NetworkManager.Singleton;
        return nm != null && nm.IsListening ? (float)nm.ServerTime.Time : Time.time;
    }

    protected static PlayerControllerB Local =>
        GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

    protected static T Make<T>(string name, Tile tile, Dungeon dungeon) where T : RoomEffect {
        var obj = new GameObject(name);
        SceneManager.MoveGameObjectToScene(obj, dungeon.gameObject.scene);
        var effect = obj.AddComponent<T>();
        effect.Real = tile;
        effect.RealBounds = tile.Bounds;
        return effect;
    }
}
