// Stand-in for SeneaL API's settings list: the entries other mods show in SeneaL UI's settings window.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace SeneaL.API
{
    public static class ModSettings
    {
        public static readonly List<ModSetting> All = new List<ModSetting>();

        public static ModSetting Add(string guid, string name, ConfigEntryBase entry, Func<string> label, Func<string> hint)
        {
            ModSetting setting = new ModSetting(guid, entry, label, hint);
            All.Add(setting);
            return setting;
        }

        public static void RemoveAll(string guid)
        {
            All.RemoveAll(s => s.Guid == guid);
        }
    }

    public class ModSetting
    {
        public readonly string Guid;
        public readonly ConfigEntryBase Entry;
        public readonly Func<string> Label;
        public readonly Func<string> Hint;

        // The heading the entry is listed under.
        public string Group { get; set; }

        public ModSetting(string guid, ConfigEntryBase entry, Func<string> label, Func<string> hint)
        {
            Guid = guid;
            Entry = entry;
            Label = label;
            Hint = hint;
        }
    }
}
