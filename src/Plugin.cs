/*
 * Sets up the mod when BepInEx loads it. Awake binds every setting into static config entries that
 * the rest of the mod reads, then applies the assembly's Harmony patches. It creates one hidden
 * runner object that survives scene loads and carries the Blink, Replay and Visions components.
 * Menu hooks are registered only when the optional mod menu plugin is present.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Anomalies
{
    [BepInPlugin("zenlebex.lethalcompany.anomalies", "Anomalies", "0.1.0")]
    [BepInDependency(MenuHooks.ModMenuGuid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so other classes can log through it; it stays null until Awake assigns it.
        /// </summary>
        internal static ManualLogSource Log;
        readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.anomalies");
        /// <summary>
        /// These static entries are null until Awake binds them, so nothing may read them earlier.
        /// </summary>
        internal static ConfigEntry<float> DayChance, NotBeforeHour, MaxLoopSeconds, MaxLongSeconds;
        internal static ConfigEntry<float> DriftGravity, ShyAngle;
        /// <summary>
        /// Each Force switch adds its anomaly to every day and lifts the hour limit; the
        /// descriptions ask that all players use the same value.
        /// </summary>
        internal static ConfigEntry<bool> ForceLoopRoom, ForceLongWayBack, ForceDriftRoom, ForceShyLights, VerboseLog, ScanHint;
        internal static ConfigEntry<bool> Echo, Phantoms, FalseScrap, PhantomSounds;

        void Awake()
        {
            Log = Logger;
            // AcceptableValueRange clamps the loaded or edited value, so DayChance always ends up
            // between 0 and 1.
            DayChance = Config.Bind("General", "DayChance", 0.5f, new ConfigDescription(
                "Share of days that get facility anomalies (1 or 2 of them).",
                new AcceptableValueRange<float>(0f, 1f)));
            NotBeforeHour = Config.Bind("General", "NotBeforeHour", 10f, new ConfigDescription(
                "Facility anomalies don't trigger before this hour of the in-game clock, so the first trip in is normal.",
                new AcceptableValueRange<float>(6f, 24f)));
            MaxLoopSeconds = Config.Bind("Loop Room", "MaxLoopSeconds", 90f, new ConfigDescription(
                "The loop lets you go after this many seconds at most.", new AcceptableValueRange<float>(20f, 300f)));
            ForceLoopRoom = Config.Bind("Testing", "ForceLoopRoom", false,
                "Playtest switch (all players must match): every day gets a Loop Room and it triggers at any hour.");
            MaxLongSeconds = Config.Bind("Long Way Back", "MaxLongSeconds", 120f, new ConfigDescription(
                "The long hallway lets you out after this many seconds at most.", new AcceptableValueRange<float>(30f, 300f)));
            ForceLongWayBack = Config.Bind("Testing", "ForceLongWayBack", false,
                "Playtest switch (all players must match): every day gets a Long Way Back and it triggers at any hour.");
            ForceDriftRoom = Config.Bind("Testing", "ForceDriftRoom", false,
                "Playtest switch (all players must match): every day gets a Drift Room and it triggers at any hour.");
            ForceShyLights = Config.Bind("Testing", "ForceShyLights", false,
                "Playtest switch (all players must match): every day gets Shy Lights and it triggers at any hour.");
            ScanHint = Config.Bind("General", "ScanHint", false, "Put a scan note on anomaly rooms: \"Something is wrong here\". Only you see it.");
            DriftGravity = Config.Bind("Drift Room", "DriftGravity", 0.4f, new ConfigDescription(
                "Share of gravity kept in the Drift Room.", new AcceptableValueRange<float>(0.1f, 1f)));
            // No acceptable range is given here, so any float in the config file is accepted for
            // the cone angle.
            ShyAngle = Config.Bind("Shy Lights", "ShyAngle", 30f,
                "Degrees: the half-angle of the view cone that dims a lamp in the Shy Lights room.");
            Echo = Config.Bind("Visions", "Echo", true,
                "Above 60% insanity you may see a crewmate where he was 20-40 s ago, or yourself a lap ago in the Loop Room. Only you see it.");
            Phantoms = Config.Bind("Visions", "Phantoms", true,
                "Above 85% insanity you may see one of today's monsters standing ahead, gone when you come close or look straight at it. Only you see it.");
            FalseScrap = Config.Bind("Visions", "FalseScrap", true,
                "Above 50% insanity a scrap item may lie in a nearby room that crumbles when you grab it. Only you see it.");
            PhantomSounds = Config.Bind("Visions", "PhantomSounds", true,
                "Above 35% insanity you may hear steps, a door or your walkie that nobody made. Only you hear it.");
            VerboseLog = Config.Bind("Testing", "VerboseLog", false, "Log the room picks and every swap.");
            // Binding comes first, so every entry is already set before any patched method can
            // run.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            var go = new GameObject("Anomalies.Runner");
            // DontDestroyOnLoad keeps the runner and its components alive across scene loads.
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the runner out of the hierarchy and out of any saved scene.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Blink>();
            go.AddComponent<Replay>();
            go.AddComponent<Visions>();
            // The soft dependency makes BepInEx load the menu plugin first when it is installed,
            // so this lookup finds it. Without it, registration is skipped and only the config
            // file applies.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(MenuHooks.ModMenuGuid)) MenuHooks.Register();
            Log.LogInfo("Anomalies 0.1.0 loaded.");
        }
    }
}
