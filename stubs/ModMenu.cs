// Stand-in for the ModMenu mod's API: it keeps the entries that mods register, by tab, so that a
// host can list them and press a button, flip a toggle or set a setting, and read back the text
// that the entry's callback answers.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace ModMenu
{
    public class MenuEntry
    {
        public string Tab, Label, Kind, Doc;
        internal Func<string> unavailable;
        internal Func<string, string> use;
        internal Func<string> show;
        public string Shown => show();
        /// <summary>Press, flip or set the entry; returns the text it answers.</summary>
        public string Use(string value = null) => unavailable?.Invoke() ?? use(value);
    }

    public static class MenuApi
    {
        public static readonly List<MenuEntry> Entries = new List<MenuEntry>();

        public static void Button(string tab, string label, Func<string> onPress, bool closeMenu, bool confirm, Func<string> unavailable, string doc)
            => Entries.Add(new MenuEntry { Tab = tab, Label = label, Kind = "button", Doc = doc, unavailable = unavailable, use = _ => onPress(), show = () => "" });

        public static void Toggle(string tab, string label, Func<bool> get, Func<bool, string> set, bool closeMenu, bool confirm, Func<string> unavailable, string doc)
            => Entries.Add(new MenuEntry { Tab = tab, Label = label, Kind = "toggle", Doc = doc, unavailable = unavailable, use = _ => set(!get()), show = () => get() ? "on" : "off" });

        public static void Setting(string tab, ConfigEntryBase entry, string label, bool closeMenu, string doc)
            => Entries.Add(new MenuEntry
            {
                Tab = tab, Label = label, Kind = "setting", Doc = doc, show = entry.GetSerializedValue,
                use = v =>
                {
                    if (v != null) entry.SetSerializedValue(v);
                    return label + " = " + entry.GetSerializedValue();
                }
            });

        public static void Tuning(Action register) => register();
    }
}
