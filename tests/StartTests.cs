// The start: both plug-ins load through the chainloader, the fixes apply and log, Start and Update run.
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace PathOfDranezaFixes.Tests
{
    public class StartTests
    {
        [Fact]
        public void BothPluginsLoadAndEveryFixApplies()
        {
            // Reads the log the host wrote while it loaded the plug-ins.
            var log = Game.Log;
            int early = log.ToList().IndexOf("[Info:BepInEx] Loading [Path of Draneza Fixes Early 1.46.0]");
            int barheim = log.ToList().IndexOf("[Info:BepInEx] Loading [HP Barheim 1.0.0]");
            int main = log.ToList().IndexOf("[Info:BepInEx] Loading [Path of Draneza Fixes 1.46.0]");
            // The early plug-in must load before HP Barheim, and HP Barheim before the main
            // plug-in.
            Assert.True(early >= 0 && early < barheim && barheim < main);
            // The early plug-in must have been created, not just listed, by the chainloader.
            Assert.NotNull(Chainloader.PluginInfos["__pathofbumin.fixes.early"].Instance);
            Assert.True(Game.Setting<bool>("Combat Text", "Show dodge and glancing words").Value);
            Assert.True(Game.Setting<bool>("Graphics", "Keep characters visible near the camera").Value);
            Assert.Contains("[Info:Path of Draneza Fixes] Crossbow and ballista knockback follows [Combat] Crossbow and ballista knockback (off).", log);
            Assert.Contains(log, l => l.StartsWith("[Info:Path of Draneza Fixes] Creatures stay visible to [Graphics] Creature view distance"));
            Assert.Contains(log, l => l.StartsWith("[Info:Path of Draneza Fixes] Caudex font follows [Fonts] Caudex font"));
            // Any "Could not" message or error line fails the start.
            Assert.DoesNotContain(log, l => l.Contains("Could not") || l.StartsWith("[Error"));
            // Two frames must run without printing anything.
            Assert.Equal("", Game.Frames(2));
            // Start ran once: it listed the settings in SeneaL UI's window.
            Assert.Single(log, l => l.Contains("DranezaFixes settings are listed"));
        }

        [Fact]
        public void WithoutPathOfValheimanTheOtherFixesStillApply()
        {
            // Runs the host given Path of Valheiman's assembly name and checks only the text that
            // run prints.
            string output = Game.RunHost("PathOfValheiman.dll");
            Assert.Contains("Crossbow and ballista knockback follows", output);
            // HP Barheim's IsCandidate must still be patched, and nothing may mention
            // PassiveTree.CombatText or an exception.
            Assert.Contains("Patched HPBarheim.Hud.HudManager.IsCandidate.", output);
            Assert.DoesNotContain("PassiveTree.CombatText", output);
            Assert.DoesNotContain("Exception", output);
        }
    }
}
