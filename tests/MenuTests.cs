/*
 * Drives the harness with text commands and checks the arena prompts against two lists in its
 * config folder, one of arena worlds and one of trainer characters. xUnit builds a fresh instance,
 * and with it a fresh Game, for each test. Each "yes" or "no" answers the prompt raised by the
 * command before it.
 */
using System.IO;
using CombatTrainer;
using Xunit;

namespace Tests
{
    public class MenuTests
    {
        readonly Game g = new Game();
        string Worlds => Path.Combine(g.Config, "CombatTrainer.worlds.txt");
        string Trainers => Path.Combine(g.Config, "CombatTrainer.trainers.txt");

        [Fact]
        public void ArenaToggleMarksTheNewWorldOnlyWhenTicked()
        {
            Assert.Contains("Make this an arena world?", g.Run("character Ann", "newworld Dojo", "toggle Combat Trainer Arena"));
            Assert.Contains("[x] Combat Trainer Arena", g.Run("yes"));
            g.Run("done");
            // Ticking the box writes exactly one entry, equal to the second line of Dojo's saved
            // world file.
            Assert.Equal(new[] { File.ReadAllLines(Path.Combine(g.Folder, "worlds", "Dojo.fwl"))[1] }, File.ReadAllLines(Worlds));
            Assert.Contains("[ ] Combat Trainer Arena", g.Run("newworld Field"));
            // Answering "no" leaves the box unticked, so finishing Field adds nothing and the list
            // keeps its single entry.
            Assert.Contains("[ ] Combat Trainer Arena", g.Run("toggle Combat Trainer Arena", "no"));
            g.Run("done");
            Assert.Single(File.ReadAllLines(Worlds));
        }

        [Fact]
        public void ArenaIsKnownByNameOrUidAndClearedOnLeaving()
        {
            g.Run("character Bob", "newworld Field", "done", "world Field", "start");
            Assert.False(Plugin.Active);
            Assert.NotNull(global::Game.instance);
            // A world named in a different letter case still counts as an arena, and the two "yes"
            // answers accept both trainer prompts.
            g.Run("logout", "newworld combat TRAINER", "done", "world combat TRAINER", "start", "yes", "yes");
            Assert.True(Plugin.Active);
            g.Run("logout");
            Assert.False(Plugin.Active);
        }

        [Fact]
        public void ArenaRules()
        {
            var field = new World { m_name = "Field", m_uid = 42 };
            // Name matching ignores case and a leading space, but a world with m_menu set never
            // counts, even with the exact name.
            Assert.True(Plugin.IsArena(new World { m_name = " Combat trainer" }));
            Assert.False(Plugin.IsArena(new World { m_name = "CombatTrainer", m_menu = true }));
            Assert.False(Plugin.IsArena(null));
            Assert.False(Plugin.IsArena(field));
            // Marking twice keeps one entry, and a world already known by its name is not written,
            // so the list holds only Field's uid 42.
            Plugin.MarkArena(field);
            Plugin.MarkArena(field);
            Plugin.MarkArena(new World { m_name = "CombatTrainer", m_uid = 7 });
            Assert.True(Plugin.IsArena(field));
            Assert.Equal(new[] { "42" }, File.ReadAllLines(Worlds));
            Plugin.AddTrainerProfile("Ann");
            Plugin.AddTrainerProfile("Ann");
            Assert.Equal(new[] { "Ann" }, File.ReadAllLines(Trainers));
        }

        [Fact]
        public void EnteringAnArenaAsksTwiceAndOnlyYesYesRegisters()
        {
            g.Run("character Ann", "newworld CombatTrainer", "done", "world CombatTrainer");
            var first = g.Run("start");
            Assert.Contains("Turn Ann into a trainer and enter?", first);
            Assert.DoesNotContain("already been played", first);
            g.Run("no");
            Assert.Contains("Are you absolutely sure?", g.Run("start", "yes"));
            g.Run("no");
            // Declining at either prompt leaves no game running and writes no trainers list.
            Assert.True(global::Game.instance == null);
            Assert.False(File.Exists(Trainers));
            g.Run("start", "yes", "yes");
            Assert.Equal(new[] { "Ann" }, File.ReadAllLines(Trainers));
            Assert.True(Plugin.Active);
            g.Run("logout");
            // Once registered, the character starts again with no popup.
            Assert.DoesNotContain("popup", g.Run("start"));
            Assert.True(Plugin.Active);
        }

        [Fact]
        public void PlayedCharacterIsWarnedAndAMarkedSaveReRegisters()
        {
            g.Run("character Bob", "newworld Field", "done", "world Field", "start", "logout", "newworld CombatTrainer", "done", "world CombatTrainer");
            Assert.Contains("Bob has already been played", g.Run("start"));
            g.Run("yes", "yes", "logout");
            // With the list deleted, the trainer marker in the saved character is enough to
            // re-register it without asking.
            File.Delete(Trainers);
            Assert.DoesNotContain("popup", g.Run("start"));
            Assert.Equal(new[] { "Bob" }, File.ReadAllLines(Trainers));
        }
    }
}
