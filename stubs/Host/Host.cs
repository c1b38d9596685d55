// The game's start as the plug-in sees it: lays out a game folder with the staged plug-ins, runs the chainloader and frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Host
{
    // build/plugins/, where the build puts the plug-in and every mod stand-in, one folder each.
    private static readonly string _pluginsDir = typeof(Host).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
        .First(a => a.Key == "PluginsDir").Value;

    public static void Start(string gameDir, params string[] leaveOut)
    {
        string bepInEx = Path.Combine(gameDir, "BepInEx");
        string plugins = Path.Combine(bepInEx, "plugins");
        foreach (string staged in Directory.GetDirectories(_pluginsDir))
        {
            // A left-out mod is simply not in the game folder.
            if (leaveOut.Any(dll => File.Exists(Path.Combine(staged, dll))))
                continue;
            Copy(staged, Path.Combine(plugins, Path.GetFileName(staged)));
        }
        Paths.PluginPath = plugins;
        Paths.ConfigPath = Path.Combine(bepInEx, "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        Chainloader.Start();
    }

    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from))
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (string dir in Directory.GetDirectories(from))
            Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    // Host.exe [--game DIR] [--without Name.dll]... [--frames N]
    private static int Main(string[] args)
    {
        string game = Path.Combine(Path.GetTempPath(), "draneza-game-" + Guid.NewGuid().ToString("N"));
        var without = new List<string>();
        int frames = 3;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--game") game = args[i + 1];
            else if (args[i] == "--without") without.Add(args[i + 1]);
            else if (args[i] == "--frames") frames = int.Parse(args[i + 1]);
        }
        Start(game, without.ToArray());
        Frames.Run(frames);
        return 0;
    }
}
