/*
 * Does all its work once, in Awake, under its own plugin id separate from the main plugin. It logs
 * each file it copies and logs one error if anything fails.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace PathOfDranezaFixes
{
    // Copies the Caudex font and its licence text from this plugin's fonts folder next to
    // every HPBarheim.dll under the plugins folder, where they are not there yet.
    [BepInPlugin(Guid, "Path of Draneza Fixes Early", Plugin.Version)]
    public class BarheimFont : BaseUnityPlugin
    {
        private const string Guid = "__pathofbumin.fixes.early";

        private static readonly string[] Files =
        {
            "Caudex-Regular.ttf",
            "OFL-caudex.txt"
        };

        private void Awake()
        {
            try
            {
                string source = Path.Combine(Path.GetDirectoryName(Info.Location), "fonts");
                // The search covers every subfolder of the plugins folder, so each copy of the dll
                // found there gets its own files.
                string[] epics = Directory.GetFiles(Paths.PluginPath, "HPBarheim.dll", SearchOption.AllDirectories);
                foreach (string epic in epics)
                {
                    foreach (string name in Files)
                    {
                        string from = Path.Combine(source, name);
                        string to = Path.Combine(Path.GetDirectoryName(epic), name);
                        // An existing file is never overwritten, and a missing source file is
                        // skipped without a log line.
                        if (File.Exists(from) && !File.Exists(to))
                        {
                            File.Copy(from, to);
                            Logger.LogInfo("Copied " + name + " to HP Barheim.");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                // Any error ends the whole pass, so files not yet copied are tried again on the
                // next start.
                Logger.LogError("Could not copy the Caudex font to HP Barheim: " + exc);
            }
        }
    }
}
