/*
 * Checks that building the harness loads exactly one plugin through BepInEx, writes its default
 * settings and applies every Harmony patch method once for each of its targets.
 */
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePluginWithItsSettingsAndPatches()
        {
            new Game();
            var plugin = Assert.Single(Chainloader.Plugins);
            // The written config holds the defaults: arena name CombatTrainer, ground height 34
            // and author mode off.
            var cfg = File.ReadAllText(plugin.Config.ConfigFilePath);
            Assert.Contains("Training World Name = CombatTrainer", cfg);
            Assert.Contains("Ground Height = 34", cfg);
            Assert.Contains("Author Mode = False", cfg);
            Assert.True(global::Game.isModded);
            // Every Prefix, Postfix and Transpiler of every patch class is applied: MuteGameKeys to its
            // six input methods, every other class to its one target.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers)).Select(p => p.PatchMethod).ToList();
            var patchMethods = typeof(CombatTrainer.Plugin).Assembly.GetTypes().Where(t => t.IsDefined(typeof(HarmonyPatch), false))
                .SelectMany(t => AccessTools.GetDeclaredMethods(t).Where(m => m.Name is "Prefix" or "Postfix" or "Transpiler")).ToList();
            // Thirty Prefix, Postfix or Transpiler methods are declared across the attributed
            // classes, and each must appear in the applied list once, or six times for
            // MuteGameKeys.
            Assert.Equal(30, patchMethods.Count);
            foreach (var m in patchMethods) Assert.Equal(m.DeclaringType.Name == "MuteGameKeys" ? 6 : 1, applied.Count(x => x == m));
        }
    }
}
