/*
 * Lists this plugin's configuration entries in an external UI mod's settings window, reaching its
 * API only through reflection so the plugin runs with or without that mod. Register finds the API
 * types, clears any entries already listed under the guid, gathers the supported entries, sorts
 * them, and adds each one with a label, a hint and its section as the group.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace PathOfDranezaFixes;

// SeneaL UI asks its dependents to list their settings in its settings window
// (F7), bound on configuration entries through a reflection facade. Call it
// once SeneaL UI itself is up; without it the settings stay in the configuration
// manager only.
internal static class SenealSettings
{
    private const string ApiGuid = "seneaL.valheim.api";

    internal static void Register(string guid, string name, ConfigFile config, ManualLogSource log)
    {
        var settings = AccessTools.TypeByName("SeneaL.API.ModSettings");
        var api = AccessTools.TypeByName("SeneaL.API.Api");
        // Missing API types mean the mod is absent, and that returns silently, unlike a missing
        // Add method, which warns.
        if (settings == null || api == null)
        {
            return;
        }
        try
        {
            var has = AccessTools.Method(api, "Has", new[] { typeof(string) });
            // A missing Has method is not treated as a refusal. Only an explicit false for the
            // "settings" feature stops here.
            if (has != null && !(bool)has.Invoke(null, new object[] { "settings" }))
            {
                return;
            }
            var add = AccessTools.Method(settings, "Add",
                new[] { typeof(string), typeof(string), typeof(ConfigEntryBase), typeof(Func<string>), typeof(Func<string>) });
            var modSetting = AccessTools.TypeByName("SeneaL.API.ModSetting");
            var setGroup = modSetting == null ? null : AccessTools.PropertySetter(modSetting, "Group");
            if (add == null)
            {
                log.LogWarning("SeneaL API's ModSettings.Add was not found; DranezaFixes settings stay in the configuration manager only.");
                return;
            }
            // Clearing the guid's earlier entries first lets Register run more than once without
            // listing each setting twice.
            var removeAll = AccessTools.Method(settings, "RemoveAll", new[] { typeof(string) });
            if (removeAll != null)
            {
                removeAll.Invoke(null, new object[] { guid });
            }
            var entries = new List<ConfigEntryBase>();
            foreach (ConfigDefinition key in config.Keys)
            {
                var entry = config[key];
                if (entry != null && Supported(entry))
                {
                    entries.Add(entry);
                }
            }
            // Entries are sorted by section, then by key, both ignoring case. For example, section
            // "alpha" key "b" comes before section "Beta" key "a".
            entries.Sort((a, b) =>
            {
                int sec = string.Compare(a.Definition.Section, b.Definition.Section, StringComparison.OrdinalIgnoreCase);
                return sec != 0 ? sec : string.Compare(a.Definition.Key, b.Definition.Key, StringComparison.OrdinalIgnoreCase);
            });
            foreach (ConfigEntryBase each in entries)
            {
                // The lambdas capture the foreach variable, which C# gives a fresh copy per
                // iteration, so each label and hint reads its own entry when called.
                Func<string> label = () => each.Definition.Key;
                Func<string> hint = () => each.Description != null ? each.Description.Description : "";
                object obj = add.Invoke(null, new object[] { guid, name, each, label, hint });
                if (obj != null && setGroup != null)
                {
                    // The group is set only when the API exposes a Group setter and Add returned
                    // an object.
                    setGroup.Invoke(obj, new object[] { each.Definition.Section });
                }
            }
            log.LogInfo(entries.Count + " DranezaFixes settings are listed in SeneaL UI's settings window (F7).");
        }
        catch (Exception ex)
        {
            // Reflection wraps exceptions thrown by the API in a TargetInvocationException, so the
            // inner message is the one that describes the failure.
            log.LogWarning("Could not list DranezaFixes settings in SeneaL UI: " + (ex.InnerException ?? ex).Message);
        }
    }

    // Toggles, enum dropdowns, shortcut binds and numbers with a range are
    // listed; any other entry stays in the configuration manager only.
    private static bool Supported(ConfigEntryBase entry)
    {
        Type type = entry.SettingType;
        if (type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut))
        {
            return true;
        }
        // A number is listed only with an AcceptableValueRange. An int with an AcceptableValueList
        // or with no acceptable values is left out, as are strings and any other type.
        var acceptable = entry.Description == null ? null : entry.Description.AcceptableValues;
        if (acceptable != null && (type == typeof(int) || type == typeof(float) || type == typeof(double)))
        {
            return acceptable.GetType().IsGenericType
                   && acceptable.GetType().GetGenericTypeDefinition() == typeof(AcceptableValueRange<>);
        }
        return false;
    }
}
