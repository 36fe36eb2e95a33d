/*
 * Checks the arena fight flow through scripted play. Each test has its own Game helper and usually
 * enters the arena with Arena. It then passes text commands to Run: key presses, clicks by label
 * or by the bracketed number on screen, typing into numbered fields, timed waits and status. It
 * asserts on the text Run returns and on Game.Creatures. Leftover adds creatures that the menu
 * never spawned, so removal and upkeep can be checked against them.
 */
using System.Linq;
using CombatTrainer;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class FightTests
    {
        /// <summary>
        /// Heading text of the trainer window; when it is missing from Run's output, the window has
        /// closed, as happens after Fight or a death.
        /// </summary>
        const string Title = "Combat Trainer   ·";
        readonly Game g = new Game();

        /// <summary>
        /// Opens the window, filters the list to goblins through field 1 and clicks Add n times,
        /// which stacks them on one row.
        /// </summary>
        void Goblins(int n)
        {
            g.Run("key F8", "type 1 gob");
            for (int i = 0; i < n; i++) g.Run("click Add");
        }

        /// <summary>
        /// Spawns a Deer directly and sets the combattrainer_spawn flag on its ZDO to the given
        /// value, so tagged leftovers can be told apart from natural creatures.
        /// </summary>
        static GameObject Leftover(bool tagged)
        {
            var go = Object.Instantiate(ZNetScene.instance.GetPrefab("Deer"), new Vector3(5f, 34f, 5f), Quaternion.identity);
            go.GetComponent<ZNetView>().GetZDO().Set("combattrainer_spawn", tagged);
            return go;
        }

        [Fact]
        public void SetupSpawnsFrozenTaggedCreaturesInFront()
        {
            g.Arena();
            var w = g.Run("key F8");
            // The bracketed numbers are the click targets that later commands such as click 8 use.
            Assert.Matches(@"Deer  Deer  \[5:Add\]\n.*Goblin  Goblin  \[6:Add\]\n.*Skeleton  Skeleton  \[7:Add\]\n.*Troll  Troll  \[8:Add\]\n", w);
            Assert.DoesNotContain("Goblin test", w);
            Assert.DoesNotContain("Deer", g.Run("type 1 gob"));
            Assert.Contains("Goblin  Stars  [6:0]  [7:1]  [8:2]  Count  [9:-]  2  [10:+]  [11:Remove]", g.Run("click Add", "click Add"));
            g.Run("wait 5");
            Assert.All(Game.Creatures(), x => Assert.InRange(x.distance, 8.5f, 15.5f));
            Assert.All(Game.Creatures(), x => Assert.False(x.c.GetComponent<BaseAI>().m_moved));
            Assert.All(Game.Creatures(), x => Assert.True(x.c.GetComponent<ZNetView>().GetZDO().GetBool("combattrainer_spawn")));
            Assert.All(Game.Creatures(), x => Assert.Null(x.c.GetComponent<CharacterDrop>()));
            // Button 8 picks 2 stars, and a creature's level is stars plus one, so both goblins
            // report 3.
            g.Run("click 8");
            Assert.Equal(new[] { 3, 3 }, Game.Creatures().Select(x => x.c.GetLevel()));
            // Two minus clicks from a count of 2 leave one creature, so the count stops at 1.
            g.Run("click 9", "click 9");
            Assert.Single(Game.Creatures());
            Assert.Contains("Count  [9:-]  1  [10:+]", g.Run("screen"));
            g.Run("slide 1 20", "click 10");
            Assert.InRange(Game.Creatures().Last().distance, 14f, 26f);
            // The count was 2, so twenty more plus clicks would make 22, but only 20 creatures
            // exist, which shows 20 is the cap.
            for (int i = 0; i < 20; i++) g.Run("click 10");
            Assert.Equal(20, Game.Creatures().Count);
            Leftover(true);
            Assert.Contains("Nothing yet", g.Run("click Remove all"));
            Assert.Empty(Game.Creatures());
        }

        [Fact]
        public void AddMergesOnlyIntoTheZeroStarRow()
        {
            // Button 7 gives the first row 1 star, so the next two Adds start a new zero-star row
            // with buttons 12 to 16 instead of adding to that row.
            g.Arena();
            Goblins(1);
            var w = g.Run("click 7", "click Add", "click Add");
            Assert.Contains("Goblin  Stars  [6:0]  [7:1]  [8:2]  Count  [9:-]  1  [10:+]", w);
            Assert.Contains("Goblin  Stars  [12:0]  [13:1]  [14:2]  Count  [15:-]  2  [16:+]", w);
        }

        [Fact]
        public void FightCountsDownThenCreaturesHunt()
        {
            g.Arena();
            Goblins(2);
            var w = g.Run("click Fight!  (2 creatures, 3 s countdown)");
            Assert.Contains("3  3  3  3  3  3  3  3  3", w);
            Assert.DoesNotContain(Title, w);
            Assert.Contains("2  2  2", g.Run("wait 1.1"));
            Assert.Contains("1  1  1", g.Run("wait 1"));
            Assert.All(Game.Creatures(), x => Assert.False(x.c.GetComponent<BaseAI>().m_moved));
            var before = Game.Creatures().Sum(x => x.distance);
            g.Run("wait 1.1");
            Assert.All(Game.Creatures(), x => Assert.True(x.c.GetComponent<BaseAI>().m_moved));
            Assert.True(Game.Creatures().Sum(x => x.distance) < before);
            g.Run("key F8", "wait 1");
            Assert.All(Game.Creatures(), x => Assert.False(x.c.GetComponent<BaseAI>().m_moved));
            g.Run("key F8", "wait 0.2");
            Assert.Contains(Game.Creatures(), x => x.c.GetComponent<BaseAI>().m_moved);
        }

        [Fact]
        public void OpeningCancelsTheCountdownAndClosingAnEmptyArenaUnfreezes()
        {
            g.Arena();
            Goblins(1);
            // Opening the window right after Fight stops the countdown, so no 1 appears within 4 s
            // and the arena stays frozen. Once kill empties the arena, closing the window
            // unfreezes it.
            g.Run("click Fight!", "key F8");
            Assert.DoesNotContain("1  1  1", g.Run("wait 4"));
            Assert.True(Trainer.Frozen);
            g.Run("kill", "key F8");
            Assert.False(Trainer.Frozen);
        }

        [Fact]
        public void UpkeepEndsRestedRemembersFoodsRemovesLeftoversAndHeals()
        {
            g.Arena();
            g.Run("eat CookedMeat");
            var tagged = Leftover(true);
            var natural = Leftover(false);
            Assert.Contains("health 25/55", g.Run("wait 1.1", "status"));
            Assert.Contains("effects: \n", g.Run("status"));
            Assert.Equal(new[] { "CookedMeat" }, Trainer.LastFoods);
            // == here is the UnityEngine.Object operator, under which a destroyed object equals
            // null even though the reference itself is not null.
            Assert.True(tagged == null);
            Assert.True(natural != null);
            // After waits totalling 4.7 s health is still 25/55, and by 5.1 s it is full, so the
            // heal lands between the two.
            Assert.Contains("health 25/55", g.Run("wait 3.6", "status"));
            Assert.Contains("health 55/55", g.Run("wait 0.4", "status"));
            Assert.Contains("health 25/55", g.Run("hurt 30", "status"));
            Assert.Contains("health 55/55", g.Run("key F8", "click Heal me", "status"));
        }

        [Fact]
        public void KillsRepairAndDeathBringsTheTrainerBackAtTheSpot()
        {
            g.Arena();
            g.Run("pickup SwordIron", "equip SwordIron", "eat CookedMeat", "train Swords 40", "key W", "key W");
            Goblins(2);
            Assert.Contains("durability 200/200", g.Run("wear 50", "kill", "status"));
            var died = g.Run("wear 50", "die");
            Assert.DoesNotContain(Title, died);
            Assert.True(Player.m_localPlayer == null);
            // Respawn comes between 1.8 and 1.9 s after death. It restores position, foods, skills
            // and the equipped sword at full durability, leaves no tombstone and keeps both
            // goblins.
            Assert.Contains("player: waiting to respawn", g.Run("wait 1.8", "status"));
            var s = g.Run("wait 0.1", "status");
            Assert.Contains("player Ann at (0.0, 34.3, 1.0) health 55/55", s);
            Assert.Contains("foods: CookedMeat", s);
            Assert.Contains("skills: Swords 40", s);
            Assert.Contains("SwordIron x1 q1 at 1,0 durability 200/200 equipped", s);
            Assert.Contains("Pukeberries x20", s);
            Assert.DoesNotContain("tombstone", s);
            Assert.Equal(2, Game.Creatures().Count);
            Assert.Contains(Title, g.Run("wait 1"));
            Assert.All(Game.Creatures(), x => Assert.False(x.c.GetComponent<BaseAI>().m_moved));
        }

        [Fact]
        public void RespawnDelayIsOnlyShortenedAfterDeathInTheArena()
        {
            g.Arena();
            // global:: reaches the game's own Game class, because plain Game here is the test
            // helper, and Traverse reads its private respawn fields.
            var game = Traverse.Create(global::Game.instance);
            // A 10 s delay after an arena death becomes 2, a 1 s delay stays 1 rather than rising
            // to 2, and without a death 10 stays 10.
            foreach (var (delay, afterDeath, expected) in new[] { (10f, true, 2f), (1f, true, 1f), (10f, false, 10f) })
            {
                global::Game.instance.RequestRespawn(delay, afterDeath);
                Assert.Equal(expected, game.Field("m_respawnWait").GetValue<float>());
            }
            game.Field("m_requestRespawn").SetValue(false);
        }

        [Fact]
        public void NormalWorldsKeepTombstonesSkillLossAndWear()
        {
            // Outside the arena the same kill leaves the sword at 150/200, death leaves a
            // tombstone holding its one item, and Swords drops from 40 to 38.
            g.Run("character Bob", "newworld Field", "done", "world Field", "start", "pickup SwordIron", "equip SwordIron", "train Swords 40", "wait 15", "wear 50", "kill");
            Assert.Contains("durability 150/200", g.Run("status"));
            var s = g.Run("die", "wait 2", "status");
            Assert.Contains("player: waiting to respawn", s);
            Assert.Contains("tombstone with 1 items", s);
            Assert.Contains("skills: Swords 38", g.Run("wait 8", "status"));
        }
    }
}
