// The game as the tests start it: one game folder with the plug-in, its fonts/ and every mod stand-in,
// the chainloader run once, frames run on demand; and the host program in a child process.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PathOfDranezaFixes.Tests
{
    internal static class Game
    {
        internal const string Guid = "pathofbumin.fixes";
        private static readonly List<string> Lines = new List<string>();
        private static string _folder;

        // Every line logged through BepInEx since the start.
        internal static IReadOnlyList<string> Log
        {
            get { Start(); return Lines; }
        }

        internal static string Folder
        {
            get { Start(); return _folder; }
        }

        internal static void Start()
        {
            if (_folder != null) return;
            _folder = Path.Combine(Path.GetTempPath(), "draneza-tests-" + System.Guid.NewGuid().ToString("N"));
            BepInEx.Logging.Logger.Listeners.Add(new Listener());
            // The plug-in's config file the game starts with (tests/pathofbumin.fixes.cfg): settings read only at start, a key and a colour.
            string config = Path.Combine(_folder, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Guid + ".cfg"), Path.Combine(config, Guid + ".cfg"));
            Host.Start(_folder);
        }

        internal static BaseUnityPlugin Plugin(string guid = Guid)
        {
            Start();
            return Chainloader.PluginInfos[guid].Instance;
        }

        internal static ConfigEntry<T> Setting<T>(string section, string key, string guid = Guid)
        {
            return (ConfigEntry<T>)Plugin(guid).Config[new ConfigDefinition(section, key)];
        }

        // Sets a setting for one test and puts the old value back when disposed.
        internal static IDisposable Set<T>(string section, string key, T value, string guid = Guid)
        {
            ConfigEntry<T> entry = Setting<T>(section, key, guid);
            T old = entry.Value;
            entry.Value = value;
            return new Undo(() => entry.Value = old);
        }

        // Runs frames and returns what the engine wrote to stderr meanwhile (exceptions from behaviours).
        internal static string Frames(int count = 1)
        {
            Start();
            TextWriter old = System.Console.Error;
            var errors = new StringWriter();
            System.Console.SetError(errors);
            try { UnityEngine.Frames.Run(count); }
            finally { System.Console.SetError(old); }
            return errors.ToString();
        }

        // Runs the host program in a child process on a fresh game folder, with the named DLLs left out.
        // The host runs from a folder of its own, so a left-out mod cannot be found next to it.
        internal static string RunHost(params string[] without)
        {
            return RunHostWith(null, without);
        }

        // The same, with the plug-in's config file holding the given text (null: none) when the game starts.
        internal static string RunHostWith(string config, params string[] without)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string dir = Path.Combine(Path.GetTempPath(), "draneza-host-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            if (config != null)
            {
                Directory.CreateDirectory(Path.Combine(dir, "game", "BepInEx", "config"));
                File.WriteAllText(Path.Combine(dir, "game", "BepInEx", "config", Guid + ".cfg"), config);
            }
            foreach (string name in new[] { "Host.exe", "UnityEngine.dll", "BepInEx.dll", "assembly_valheim.dll", "0Harmony.dll" })
                File.Copy(Path.Combine(bin, name), Path.Combine(dir, name));
            string args = string.Join(" ", without.Select(w => "--without " + w));
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(dir, "Host.exe") + "\" --game \"" + Path.Combine(dir, "game") + "\" --frames 2 " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private class Listener : ILogListener
        {
            public void LogEvent(object sender, LogEventArgs eventArgs)
            {
                Lines.Add(eventArgs.ToString());
            }

            public void Dispose()
            {
            }
        }
    }

    // Puts back what a test changed (a setting, a mod's static) when disposed.
    internal sealed class Undo : IDisposable
    {
        private readonly Action _undo;

        internal Undo(Action undo)
        {
            _undo = undo;
        }

        public void Dispose()
        {
            _undo();
        }
    }
}
