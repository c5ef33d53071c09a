// Stand-in for ModMenu, the maker's optional F6 menu: buttons and settings kept per tab. Press, a stand-in-only
// call, does what clicking does and returns what the menu shows.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace ModMenu
{
    public static class MenuApi
    {
        public sealed class Entry
        {
            public string Label, Note, Why;
            public Func<string> Action, Reason;
            public bool Enabled, Practice, Host, Tuning;
            public ConfigEntryBase Setting;
        }

        public static readonly Dictionary<string, List<Entry>> Tabs = new();
        private static bool _tuning;

        private static List<Entry> Tab(string tab) => Tabs.TryGetValue(tab, out var l) ? l : Tabs[tab] = new List<Entry>();

        public static void Button(string tab, string label, Func<string> action, bool enabled = true, bool practice = false,
            Func<string> why = null, string note = null) =>
            Tab(tab).Add(new Entry { Label = label, Action = action, Enabled = enabled, Practice = practice, Reason = why, Note = note });

        public static void Setting<T>(string tab, ConfigEntry<T> entry, string label, bool host = true, string why = null) =>
            Tab(tab).Add(new Entry { Label = label, Setting = entry, Host = host, Why = why, Tuning = _tuning });

        /// <summary>Settings added while build runs are listed under Tuning.</summary>
        public static void Tuning(Action build)
        {
            _tuning = true;
            try { build(); }
            finally { _tuning = false; }
        }

        /// <summary>A greyed button shows its reason; otherwise its action runs and its text, if any, is shown.</summary>
        public static string Press(string tab, string label)
        {
            var e = Tab(tab).First(x => x.Label == label && x.Action != null);
            return e.Reason?.Invoke() ?? e.Action();
        }

        /// <summary>Sets a setting as its control in the menu does.</summary>
        public static void Set(string tab, string label, object value) =>
            Tab(tab).First(x => x.Label == label && x.Setting != null).Setting.BoxedValue = value;
    }
}
