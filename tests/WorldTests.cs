/*
 * Compares a normal world with an arena after a wait, then checks the ground height setting, who
 * may enter which world, and that a listed character gets its trainer marker back.
 */
using CombatTrainer;
using Xunit;

namespace Tests
{
    public class WorldTests
    {
        readonly Game g = new Game();

        [Fact]
        public void ArenaIsFlatEmptyAndClearAtMiddayWhileANormalWorldIsNot()
        {
            var normal = g.Run("character Bob", "newworld Field", "done", "world Field", "start", "wait 100", "status");
            // A normal world has a boss altar, trees, a goblin raid, creatures and weather that is
            // not forced clear, and it is not Meadows at (200, 0).
            Assert.Contains("locations StartTemple, BossAltar", normal);
            Assert.DoesNotContain("trees 0;", normal);
            Assert.Contains("raid army_goblins", normal);
            Assert.Contains("creature ", normal);
            Assert.DoesNotContain("environment Clear", normal);
            Assert.NotEqual(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(200f, 0f));
            var arena = g.Run("logout", "character Ann", "newworld CombatTrainer", "done", "world CombatTrainer", "start", "yes", "yes", "wait 100", "status");
            // The arena keeps only the start temple and has no trees, raid or creatures, with
            // clear weather at midday, ground at 34 and Meadows at (200, 0).
            Assert.Contains("Meadows, ground 34.0; locations StartTemple; trees 0; environment Clear; time of day 0.50; raid none", arena);
            Assert.DoesNotContain("creature ", arena);
            Assert.Equal(Heightmap.Biome.Meadows, WorldGenerator.instance.GetBiome(200f, 0f));
        }

        [Fact]
        public void ArenaGroundFollowsTheGroundHeightSetting()
        {
            // GroundHeight is static, so the finally block sets it back to 34 for the tests that
            // follow.
            Plugin.GroundHeight.Value = 40f;
            try { Assert.Contains("(0.0, 40.0, 0.0)", g.Run("character Ann", "newworld CombatTrainer", "done", "world CombatTrainer", "start", "yes", "yes", "status")); }
            finally { Plugin.GroundHeight.Value = 34f; }
        }

        [Fact]
        public void TrainersOnlyEnterArenasAndOthersAreSentBack()
        {
            g.Run("character Ann", "newworld CombatTrainer", "done", "newworld Field", "done", "world CombatTrainer", "start", "yes", "yes", "logout", "world Field");
            // A registered trainer is sent back from a normal world, and a non-trainer from the
            // arena, and neither leaves a game running.
            Assert.Contains("hud: Trainer characters can only enter Combat Trainer Arena worlds", g.Run("start"));
            Assert.True(global::Game.instance == null);
            Assert.Contains("hud: Only trainer characters can play Combat Trainer Arenas", g.Run("character Bob", "world CombatTrainer", "join"));
            Assert.True(global::Game.instance == null);
        }

        [Fact]
        public void RegisteredCharacterGetsItsMarkerBack()
        {
            g.Run("character Bob", "newworld CombatTrainer", "done", "world CombatTrainer");
            // Listing Bob as a trainer before he joins is enough for him to get the custom trainer
            // key.
            Plugin.AddTrainerProfile("Bob");
            Assert.Contains("custom: combattrainer_trainer=1", g.Run("join", "status"));
        }
    }
}
