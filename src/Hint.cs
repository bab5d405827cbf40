/*
 * Puts a single scan note reading Text on an anomaly room for this player, tracked per room in a
 * dictionary so a room is marked once; Clear forgets all marks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Anomalies;

// A scan node on an anomaly room saying that something is wrong there; one per room.

internal static class Hint {
    internal const string Text = "Something is wrong here";
    private static readonly Dictionary<Object, ScanNodeProperties> nodes = new Dictionary<Object, ScanNodeProperties>();

    // Whether this room already carries a hint
    internal static bool Has(Object room) {
        // A mark whose node object has been destroyed counts as absent, so the room can be marked
        // again.
        return room != null && nodes.TryGetValue(room, out var n) && n != null;
    }

    internal static void Mark(Object room, Transform parent, Bounds b) {
        // Nothing is made while the ScanHint setting is off.
        if (!Plugin.ScanHint.Value || room == null || parent == null || Has(room)) return;
        var layer = LayerMask.NameToLayer("ScanNode");
        var obj = new GameObject("AnomalyHint");
        obj.transform.SetParent(parent, true); // world placement: the room's root may carry a rotation
        obj.transform.position = new Vector3(b.center.x, b.min.y + 1.3f, b.center.z);
        obj.layer = layer;
        var box = obj.AddComponent<BoxCollider>();
        box.size = Vector3.one * 0.5f;
        box.isTrigger = true;
        var node = obj.AddComponent<ScanNodeProperties>();
        node.headerText = Text;
        node.subText = "";
        node.nodeType = 0;
        node.minRange = 1;
        // Range grows with the room: a larger horizontal extent of 12 m gives 19.2, rounded to 19,
        // while 5 m gives 8, raised to 10.
        node.maxRange = Mathf.Clamp(Mathf.RoundToInt(Mathf.Max(b.extents.x, b.extents.z) * 1.6f), 10, 30);
        node.requiresLineOfSight = false;
        nodes[room] = node;
        Plugin.Log.LogInfo($"[Hint] scan hint in {parent.name} at {obj.transform.position}");
    }

    internal static void Clear() {
        // Only the lookup is emptied; nodes already made stay in their rooms.
        nodes.Clear();
    }
}
