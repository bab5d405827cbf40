/*
 * Fills the mod's ModMenu tab: force toggles for each room anomaly, a button that fills the local
 * player's insanity, on/off switches for each kind of vision, a verbose log toggle, and settings
 * for the config entries. Every entry reads and writes a BepInEx config entry directly. Each
 * toggle's callback returns the text to show after a change.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GameNetcodeStuff;

namespace Anomalies;

// Entries for ModMenu, kept out of inlining so the mod loads without it.
internal static class MenuHooks {
    internal const string ModMenuGuid = "daniel.lethalcompany.modmenu";
    const string Tab = "Anomalies";
    const string Match = "from the next landing; every player must switch it the same way";

    /// <summary>
    /// All ModMenu references sit in this method and AllSettings, and both are kept from inlining.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static void Register() {
        Force("Force Loop Room", Plugin.ForceLoopRoom);
        Force("Force Long Way Back", Plugin.ForceLongWayBack);
        Force("Force Drift Room", Plugin.ForceDriftRoom);
        Force("Force Shy Lights", Plugin.ForceShyLights);
        // The last callback returns not in a game without a local player, you're dead when dead,
        // and null otherwise.
        ModMenu.MenuApi.Button(Tab, "Insanity to full (you)", FillInsanity, true, true, () => {
            if (Me == null) return "not in a game";
            return Me.isPlayerDead ? "you're dead" : null;
        }, "visions start above 35-85% insanity; it drains back the vanilla way");

        Switch("Visions: Echo", Plugin.Echo);
        Switch("Visions: Phantoms", Plugin.Phantoms);
        Switch("Visions: False scrap", Plugin.FalseScrap);
        Switch("Visions: Phantom sounds", Plugin.PhantomSounds);
        ModMenu.MenuApi.Toggle(Tab, "Verbose log", () => Plugin.VerboseLog.Value,
            on => { Plugin.VerboseLog.Value = on; return "verbose log " + (on ? "on" : "off"); },
            false, false, null, "Testing > VerboseLog: logs the room picks and every swap; only your log, saved in the config");

        // An exception from the settings entries is dropped, so the toggles and button above stay
        // registered.
        try { AllSettings(); } catch (Exception) { }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void AllSettings() {
        ModMenu.MenuApi.Setting(Tab, Plugin.ScanHint, "Scan hint", false,
            "a scan note on anomaly rooms; yours alone");
        // The tuning settings are handed over as a callback for ModMenu.MenuApi.Tuning to run.
        ModMenu.MenuApi.Tuning(() => {
            ModMenu.MenuApi.Setting(Tab, Plugin.DayChance, "Anomaly day chance", false,
                "0 to 1, from the next landing; every player must set it the same way");
            ModMenu.MenuApi.Setting(Tab, Plugin.NotBeforeHour, "Not before hour", false,
                "from the next landing; every player must set it the same way");
            ModMenu.MenuApi.Setting(Tab, Plugin.MaxLoopSeconds, "Loop Room most seconds", false,
                "best the same on every player");
            ModMenu.MenuApi.Setting(Tab, Plugin.MaxLongSeconds, "Long Way Back most seconds", false,
                "best the same on every player");
            ModMenu.MenuApi.Setting(Tab, Plugin.DriftGravity, "Drift Room gravity", false,
                "0.1 to 1");
            ModMenu.MenuApi.Setting(Tab, Plugin.ShyAngle, "Shy Lights angle", false,
                "degrees; yours alone");
        });
    }

    static PlayerControllerB Me => StartOfRound.Instance != null ? StartOfRound.Instance.localPlayerController : null;

    /// <summary>
    /// Force entries report in lower case, for example force loop room on.
    /// </summary>
    static void Force(string label, ConfigEntry<bool> e) => Toggle(label, e, Match, label.ToLowerInvariant());
    static void Switch(string label, ConfigEntry<bool> e) => Toggle(label, e, "only you see your visions", label);

    /// <summary>
    /// The getter reads the config value each time, so changes made elsewhere show up; the setter
    /// writes it and returns the message.
    /// </summary>
    static void Toggle(string label, ConfigEntry<bool> e, string doc, string said) {
        ModMenu.MenuApi.Toggle(Tab, label, () => e.Value,
            on => { e.Value = on; return said + " " + (on ? "on" : "off"); },
            false, false, null, doc);
    }

    static string FillInsanity() {
        var me = Me;
        if (me == null) return null;
        // Only the level is raised; nothing here holds it there.
        me.insanityLevel = me.maxInsanityLevel;
        return "filled their insanity";
    }
}
