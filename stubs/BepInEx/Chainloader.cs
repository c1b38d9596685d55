// Stand-in for BepInEx 5's Chainloader: finds the plug-in DLLs, orders them by GUID and dependencies, creates each.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource _log = Logging.Logger.CreateLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start()
        {
            var plugins = new Dictionary<string, PluginInfo>();
            var types = new Dictionary<string, Type>();
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories))
            {
                foreach (Type type in PluginTypes(dll))
                {
                    var metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), false);
                    var info = new PluginInfo
                    {
                        Metadata = metadata,
                        Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToList(),
                        Location = dll
                    };
                    // A GUID found in two DLLs keeps whichever is read last here, while BepInEx 5
                    // keeps the highest version and logs that it skips the others.
                    plugins[metadata.GUID] = info;
                    types[metadata.GUID] = type;
                }
            }

            var sorted = new List<string>();
            var visited = new HashSet<string>();
            // BepInEx 5 sorts GUIDs culture-aware, ignoring case, so "__a.early" comes before "Da.b".
            foreach (string guid in plugins.Keys.OrderBy(g => g, StringComparer.InvariantCultureIgnoreCase))
                Visit(guid, plugins, visited, sorted);

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            foreach (string guid in sorted)
            {
                // Missing soft dependencies are in the order too; they have no plug-in.
                if (!plugins.TryGetValue(guid, out PluginInfo info))
                    continue;
                // Only whether a hard dependency is present is checked here; BepInEx 5 also
                // rejects a dependency older than the version a plug-in asks for, and a plug-in
                // that declares an incompatibility with a loaded one.
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    _log.LogError("Could not load [" + info + "] because it has missing dependencies: " + string.Join(", ", missing));
                    continue;
                }
                try
                {
                    _log.LogInfo("Loading [" + info + "]");
                    PluginInfos[guid] = info;
                    info.Instance = (BaseUnityPlugin)manager.AddComponent(types[guid]);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(guid);
                    _log.LogError("Error loading [" + info + "] : " + (e.InnerException ?? e));
                }
            }
            _log.LogMessage("Chainloader startup complete");
        }

        private static IEnumerable<Type> PluginTypes(string dll)
        {
            Type[] types;
            try
            {
                types = Assembly.LoadFrom(dll).GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that need an absent mod's assembly are left out; the rest still load.
                types = e.Types.Where(t => t != null).ToArray();
            }
            catch (Exception e)
            {
                _log.LogError("Could not load " + dll + ": " + e.Message);
                return new Type[0];
            }
            return types.Where(t => t.IsPublic && !t.IsAbstract && t.IsSubclassOf(typeof(BaseUnityPlugin))
                && Attribute.IsDefined(t, typeof(BepInPlugin), false));
        }

        // Depth-first: each plug-in comes after everything it names as a dependency.
        private static void Visit(string guid, Dictionary<string, PluginInfo> plugins, HashSet<string> visited, List<string> sorted)
        {
            if (!visited.Add(guid))
                return;
            if (plugins.TryGetValue(guid, out PluginInfo info))
            {
                foreach (BepInDependency need in info.Dependencies)
                    Visit(need.DependencyGUID, plugins, visited, sorted);
            }
            sorted.Add(guid);
        }
    }
}
