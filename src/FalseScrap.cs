/*
 * Shows one player a fake scrap item on the floor of a nearby room, and removes it when it is
 * grabbed or when it ends. PickItem chooses a one-handed scrap item. FindSpot picks an unvisited
 * neighbouring room and a hidden floor point in it. Make clones the item's model there and gives
 * it its own grab trigger and scan node. Grabbing calls Crumble, which sets Ended and hides every
 * part, while Tick is polled with the local player to say whether the vision should end and why.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DunGen;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.Events;

namespace Anomalies;

// A vision of a scrap item, seen by one player only. It is not networked: nobody else sees it,
// and grabbing it makes it crumble away.

internal class FalseScrap : MonoBehaviour {
    /// <summary>
    /// Null while the vision stands; once set, Crumble does nothing more and Tick returns it
    /// unchanged.
    /// </summary>
    internal string Ended; // 'grabbed' | 'time' | 'left'
    internal Item Item;
    internal int Value;
    internal Vector3 At;
    internal float Born;
    internal GameObject Model;
    internal InteractTrigger Trigger;
    internal ScanNodeProperties Node;

    /// <summary>
    /// Picks uniformly among eligible items, so rarity only rules out entries at zero; returns null
    /// when neither list has a one-handed scrap item with a prefab.
    /// </summary>
    internal static Item PickItem(System.Random r) {
        var level = RoundManager.Instance != null ? RoundManager.Instance.currentLevel : null;
        // Prefer what this moon can spawn as scrap; otherwise the game's own list.
        var pool = level != null
            ? level.spawnableScrap.Where(s => s != null && s.spawnableItem != null && s.spawnableItem.spawnPrefab != null && !s.spawnableItem.twoHanded && s.rarity > 0).Select(s => s.spawnableItem).ToList()
            : new List<Item>();
        // Also reached when the moon has scrap entries but none of them pass the filter.
        if (pool.Count == 0 && StartOfRound.Instance != null) {
            pool = StartOfRound.Instance.allItemsList.itemsList
                .Where(i => i != null && i.isScrap && !i.twoHanded && i.spawnPrefab != null).ToList();
        }

        return pool.Count == 0 ? null : pool[r.Next(pool.Count)];
    }

    /// <summary>
    /// Returns false with default outputs when the player is on no tile or no attempt succeeds;
    /// rooms in visited are never chosen.
    /// </summary>
    internal static bool FindSpot(PlayerControllerB p, HashSet<Tile> visited, out Vector3 floor, out Tile room) {
        floor = default;
        room = null;
        var tile = Haunt.TileAt(p.transform.position);
        if (tile == null) {
            return false;
        }

        var cam = p.gameplayCamera;
        // Candidates are the rooms joined to the player's room through used doorways, each listed
        // once.
        var candidates = tile.UsedDoorways
            .Where(d => d != null && d.ConnectedDoorway != null && d.ConnectedDoorway.Tile != null)
            .Select(d => d.ConnectedDoorway.Tile).Distinct().Where(t => !visited.Contains(t)).ToList();
        var loopRoom = LoopRoom.Instance;
        var longWay = LongWayBack.Instance;
        // The real tiles of the loop room and the long-way room are never used.
        candidates.RemoveAll(t =>
            (loopRoom != null && loopRoom.Real == t) || (longWay != null && longWay.Real == t));
        foreach (var other in candidates.OrderBy(_ => UnityEngine.Random.value)) {
            var b = other.Bounds;
            // Up to 12 random drop points per room, kept a metre in from each side: for a room 10
            // m wide, x is drawn from the middle 8 m.
            for (var i = 0; i < 12; i++) {
                var from = new Vector3(
                    UnityEngine.Random.Range(b.min.x + 1f, b.max.x - 1f),
                    b.max.y - 0.3f,
                    UnityEngine.Random.Range(b.min.z + 1f, b.max.z - 1f));
                // The ray starts 0.3 m below the room's top, reaches no further than the room's
                // height, and must land on a near-flat surface with normal.y of at least 0.9.
                if (!Physics.Raycast(from, Vector3.down, out var hit, b.size.y, Haunt.Mask, QueryTriggerInteraction.Ignore) || hit.normal.y < 0.9f) continue;
                if (!b.Contains(hit.point + Vector3.up * 0.3f) || hit.point.y > -80f) continue; // only down in the building
                var dist = Vector3.Distance(hit.point, p.transform.position);
                // The point must be 5 to 25 m from the player's feet and out of sight of their
                // camera as Haunt.InSight judges it.
                if (dist < 5f || dist > 25f || Haunt.InSight(cam, hit.point + Vector3.up * 0.2f, 2f)) continue;
                if (Physics.CheckSphere(hit.point + Vector3.up * 0.35f, 0.25f, Haunt.Mask, QueryTriggerInteraction.Ignore)) continue; // not inside a wall
                floor = hit.point;
                room = other;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Builds the whole vision under one inactive root, woken only to measure the model, and
    /// activates it at the end; the item's resting tilt is kept and only the turn about the
    /// vertical axis is random.
    /// </summary>
    internal static FalseScrap Make(Item item, Vector3 floor, int value) {
        var go = new GameObject("Anomalies.FalseScrap " + item.itemName);
        go.SetActive(false); // components wake only once everything is in place
        var fs = go.AddComponent<FalseScrap>();
        fs.Item = item;
        fs.Value = value;
        fs.At = floor;
        fs.Born = Time.time;

        var pos = floor + Vector3.up * item.verticalOffset;
        var rot = Quaternion.Euler(item.restingRotation.x, UnityEngine.Random.Range(0f, 360f), item.restingRotation.z);
        Cloner.Copy copy = Cloner.Make(item.spawnPrefab, go.transform, pos, rot, null);

        // Keep the model only: take out its colliders and sounds, and hide its radar marker,
        // scan renderers and lights.
        var mapRadar = LayerMask.NameToLayer("MapRadar");
        var scanNode = LayerMask.NameToLayer("ScanNode");
        // Colliders are removed so the copy neither blocks nor is hit; the grab and scan boxes
        // added below are its only colliders.
        foreach (var x in copy.Root.GetComponentsInChildren<Collider>(true)) Destroy(x);
        foreach (var r in copy.Root.GetComponentsInChildren<Renderer>(true)) {
            if (r.gameObject.layer == mapRadar || r.gameObject.layer == scanNode) r.enabled = false;
        }
        foreach (var a in copy.Root.GetComponentsInChildren<AudioSource>(true)) Destroy(a);
        foreach (var l in copy.Root.GetComponentsInChildren<Light>(true)) l.enabled = false;
        fs.Model = copy.Root;
        copy.Root.SetActive(true);

        // Where it sits: the renderers near the floor point. The root is woken for the read, as
        // renderers under an inactive object have empty bounds at the origin.
        go.SetActive(true);
        var visible = copy.Root.GetComponentsInChildren<Renderer>(true)
            .Where(r => r.enabled && (r.bounds.center - pos).sqrMagnitude < 4f).ToArray();
        // With none found, a 0.3 m cube centred 0.15 m above the point is used instead.
        var b = visible.Length != 0 ? visible[0].bounds : new Bounds(pos + Vector3.up * 0.15f, Vector3.one * 0.3f);
        foreach (var r in visible) b.Encapsulate(r.bounds);
        go.SetActive(false);
        // For example, bounds of 3 by 0.4 by 0.1 m become 2 by 0.4 by 0.1, and the grab box below
        // widens the last side to 0.25 m.
        b.size = Vector3.Min(b.size, Vector3.one * 2f); // no bigger than two metres each way

        // Grabbable, the way the game itself does it: an interact trigger on its own trigger volume.
        var grabGo = new GameObject("Grab");
        grabGo.transform.SetParent(go.transform, false);
        grabGo.transform.position = b.center;
        grabGo.layer = LayerMask.NameToLayer("InteractableObject");
        grabGo.tag = "InteractTrigger";
        var box = grabGo.AddComponent<BoxCollider>();
        box.size = Vector3.Max(b.size, Vector3.one * 0.25f);
        box.isTrigger = true;

        var trigger = grabGo.AddComponent<InteractTrigger>();
        // Public UnityEvents start out null on a component added at runtime; fill them in
        foreach (var f in typeof(InteractTrigger).GetFields(BindingFlags.Public | BindingFlags.Instance)) {
            if (typeof(UnityEventBase).IsAssignableFrom(f.FieldType) && f.GetValue(trigger) == null) {
                f.SetValue(trigger, Activator.CreateInstance(f.FieldType));
            }
        }

        trigger.hoverTip = "Grab : [E]";
        trigger.hoverIcon = GameNetworkManager.Instance.localPlayerController != null
            ? GameNetworkManager.Instance.localPlayerController.grabItemIcon : null;
        trigger.interactable = true;
        trigger.oneHandedItemAllowed = true;
        trigger.twoHandedItemAllowed = false;
        trigger.holdInteraction = false;
        trigger.interactCooldown = false;
        // An interaction only runs Crumble.
        trigger.onInteract.AddListener(_ => fs.Crumble());
        fs.Trigger = trigger;

        // Its own scan node, shown as scrap with its value.
        var nodeGo = new GameObject("ScanNode");
        nodeGo.transform.SetParent(go.transform, false);
        nodeGo.transform.position = b.center;
        nodeGo.layer = scanNode;
        var nodeBox = nodeGo.AddComponent<BoxCollider>();
        nodeBox.size = Vector3.one * 0.5f;
        nodeBox.isTrigger = true;
        var node = nodeGo.AddComponent<ScanNodeProperties>();
        node.headerText = item.itemName;
        node.subText = string.Format("Value: ${0}", value);
        node.scrapValue = value;
        node.nodeType = 2; // evaluates as scrap
        node.minRange = 1;
        node.maxRange = 13;
        node.requiresLineOfSight = true;
        fs.Node = node;

        go.SetActive(true);

        return fs;
    }

    // It falls apart into grit and stops being there, so nothing can be carried or kept from it.
    internal void Crumble() {
        // Runs once: a second interaction finds Ended set and returns.
        if (Ended != null) return;
        Ended = "grabbed";
        // Effects play at the grab box centre, or at the floor point if the trigger is gone.
        var p = Trigger != null ? Trigger.transform.position : At;
        Haunt.DustBurst(p, Haunt.Grit(), 0.25f);
        Haunt.OneShot(p, Haunt.Whisper(), 0.9f, 12f);
        Haunt.V($"false scrap {Item.itemName} crumbled");
        // Parts are hidden, not destroyed; the root object stays in place.
        if (Model != null) Model.SetActive(false);
        if (Trigger != null) Trigger.gameObject.SetActive(false);
        if (Node != null) Node.gameObject.SetActive(false);
    }

    /// <summary>
    /// Returns the reason to end, or null to keep it: grabbed once it has crumbled, time after 90
    /// s, or left when the player is over 40 m from the floor point or outside the building. Only
    /// Crumble sets Ended, so time and left are worked out again on every call.
    /// </summary>
    internal string Tick(PlayerControllerB p) {
        if (Ended != null) return Ended;
        var age = Time.time - Born;
        if (age > 90f) {
            return "time";
        }

        var feet = p.transform.position;
        if (Vector3.Distance(feet, At) > 40f || !p.isInsideFactory) {
            return "left";
        }

        return null;
    }
}
