using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Anomalies
{
    [BepInPlugin("zenlebex.lethalcompany.anomalies", "Anomalies", "0.1.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;
        readonly Harmony _harmony = new Harmony("zenlebex.lethalcompany.anomalies");
        internal static ConfigEntry<float> DayChance, NotBeforeHour, MaxLoopSeconds, MaxLongSeconds;
        internal static ConfigEntry<bool> ForceLoopRoom, ForceLongWayBack, VerboseLog;
        internal static ConfigEntry<bool> Echo;

        void Awake()
        {
            Log = Logger;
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
            Echo = Config.Bind("Visions", "Echo", true,
                "Above 60% insanity you may see a crewmate where he was 20-40 s ago, or yourself a lap ago in the Loop Room. Only you see it.");
            VerboseLog = Config.Bind("Testing", "VerboseLog", false, "Log the room picks and every swap.");
            _harmony.PatchAll(typeof(Plugin).Assembly);
            var go = new GameObject("Anomalies.Runner");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Blink>();
            go.AddComponent<Replay>();
            go.AddComponent<Visions>();
            Log.LogInfo("Anomalies 0.1.0 loaded.");
        }
    }
}
