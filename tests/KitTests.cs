/*
 * Exercises the Items and Kits tabs through scripted play and checks the kit files on disk. User
 * kits are written under the test's Config folder, and preset edits go to a kits-preset-edits
 * folder beside them. The shipped starter.kit lies next to the test binaries, so the tests that
 * may rewrite it keep its text and put it back. Private parts of Kits are reached with Traverse to
 * check the file format, file names and item limits.
 */
using System;
using System.IO;
using System.Linq;
using CombatTrainer;
using HarmonyLib;
using Xunit;

namespace Tests
{
    public class KitTests
    {
        readonly Game g = new Game();
        string UserKits => Path.Combine(g.Config, "CombatTrainer", "kits");
        static readonly string Shipped = Path.Combine(AppContext.BaseDirectory, "kits", "starter.kit");

        /// <summary>
        /// Enters the arena and opens the Kits tab before running the given commands, then returns
        /// only their output.
        /// </summary>
        string Kits(params string[] then)
        {
            g.Arena();
            g.Run("key F8", "click Kits");
            return g.Run(then);
        }

        void UserKit(params string[] lines)
        {
            Directory.CreateDirectory(UserKits);
            File.WriteAllLines(Path.Combine(UserKits, "test.kit"), lines);
        }

        [Fact]
        public void ItemsTabSearchesAndGivesItemsToTrainersOnly()
        {
            g.Arena();
            g.Run("key F8", "click Items");
            Assert.Contains("Type at least 2 letters", g.Run("type 1 m"));
            var w = g.Run("type 1 mead");
            Assert.Equal(20, w.Split('\n').Count(l => l.Contains("  stack 10  ")));
            // The clicks leave quality 3, and durability rises by 50 a level: 200 at q1, 250 at q2
            // in the starter kit, and 300 here.
            Assert.Contains("Sword iron  q1-4  [7:Give 1]", g.Run("type 1 swordir"));
            Assert.Contains("Quality  [5:-]  3  [6:+]", g.Run("click -", "click +", "click +"));
            Assert.Contains("SwordIron x1 q3 at 1,0 durability 300/300", g.Run("click Give 1", "status"));
            Assert.Contains("Wood x50 q1 at 2,0", g.Run("type 1 wood", "click Stack", "status"));
            for (int i = 0; i < 29; i++) Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData.Clone());
            Assert.Contains("hud: Inventory full", g.Run("click Give 1"));
            // Without the trainer key the character is no longer a trainer, and both tabs then
            // refuse to work.
            Player.m_localPlayer.m_customData.Remove(Trainer.TrainerKey);
            Assert.Contains("Item spawning only works on trainer characters", g.Run("wait 0.1"));
            Assert.Contains("Kits only work on trainer characters", g.Run("click Kits"));
        }

        [Fact]
        public void UsingAKitReplacesTheInventoryEquipsAndEats()
        {
            // Besides wood at x 1, the kit holds an unknown prefab and wood at x 9, past the
            // 8-wide inventory; using it later reports 2 items that couldn't be placed.
            UserKit("name=Odd", "item=Nothing|1|1|0|0|0", "item=Wood|1|5|9|0|0", "item=Wood|1|5|1|0|0");
            g.Arena();
            // The Jam picked up first must be gone after Use, because a kit replaces the whole
            // inventory.
            Assert.Contains("Iron starter  <size=12><color=#b4a990>preset · 8 items", g.Run("pickup Jam", "key F8", "click Kits"));
            var s = g.Run("click Use", "status");
            Assert.Contains("inventory 8x6", s);
            Assert.DoesNotContain("Jam", s);
            Assert.Contains("SwordIron x1 q2 at 0,0 durability 250/250 equipped", s);
            Assert.Contains("ArmorIronLegs x1 q1 at 2,1 durability 300/300 equipped", s);
            Assert.Contains("CookedMeat x10 q1 at 3,0\n", s);
            Assert.Contains("foods: CookedMeat, Bread", s);
            Assert.Contains("Odd  <size=12><color=#b4a990>yours · 3 items", s);
            Assert.Contains("2 item(s) couldn't be placed", g.Run("click 7"));
        }

        [Fact]
        public void KitEatsAtMostThreeDifferentFoodsInSlotOrder()
        {
            // Jam at slot 4 comes after CookedMeat, Honey and Bread at slots 0 to 3, and the
            // second CookedMeat counts only once, so Jam is the food left uneaten.
            UserKit("name=Feast", "item=Jam|1|1|4|0|0", "item=CookedMeat|1|1|0|0|0", "item=CookedMeat|1|1|1|0|0", "item=Honey|1|1|2|0|0", "item=Bread|1|1|3|0|0");
            Assert.Contains("foods: CookedMeat, Honey, Bread", Kits("click 7", "status"));
        }

        [Fact]
        public void EditorBuildsAKitFromTheInventory()
        {
            Kits("click Use", "click Save my current inventory as a kit", "type 1 Duel kit", "drag 33 33 103 33");
            Assert.Contains("Slot 2,1:   Sword iron  Quality  [53:-]  2", g.Run("screen"));
            // Honey is placed at 50 and one minus shows 49; Max then restores the 50 that is saved
            // to the file.
            g.Run("click 11", "type 2 honey", "click Put here", "click -");
            Assert.Contains("Amount  [53:-]  49  [54:+]  [55:Max]", g.Run("screen"));
            g.Run("click Max", "click 9", "click Empty");
            var w = g.Run("click Save kit");
            Assert.Contains("Duel kit  <size=12><color=#b4a990>yours · 8 items", w);
            var file = Assert.Single(Directory.GetFiles(UserKits));
            Assert.StartsWith("Duel-kit-", Path.GetFileName(file));
            var lines = File.ReadAllLines(file);
            Assert.Equal("name=Duel kit", lines[0]);
            // Item lines read prefab|quality|stack|x|y|flag, with the last field set to 1 for the
            // equipped sword and shield and 0 for the honey.
            Assert.Contains("item=SwordIron|2|1|1|0|1", lines);
            Assert.Contains("item=ShieldWood|1|1|0|0|1", lines);
            Assert.Contains("item=Honey|1|50|6|0|0", lines);
            Assert.DoesNotContain(lines, l => l.StartsWith("item=Bread"));
            g.Run("click 8", "type 1 Renamed", "click Cancel");
            Assert.Equal(lines, File.ReadAllLines(file));
            // Delete first turns into a Sure? button in the same slot, and only the second click
            // removes the file.
            Assert.Contains("[9:Sure?]", g.Run("click Delete"));
            g.Run("click Sure?");
            Assert.Empty(Directory.GetFiles(UserKits));
        }

        [Fact]
        public void PresetEditsStayWithTheProfileUntilReset()
        {
            var shipped = File.ReadAllText(Shipped);
            Assert.Contains("Iron edited  <size=12><color=#b4a990>preset, edited · 8 items", Kits("click Edit", "type 1 Iron edited", "click Save kit"));
            // A preset edit leaves the shipped file unchanged and lands in the profile's
            // kits-preset-edits folder, and Reset to Default deletes it.
            Assert.Equal(shipped, File.ReadAllText(Shipped));
            Assert.Contains("name=Iron edited", File.ReadAllText(Path.Combine(g.Config, "CombatTrainer", "kits-preset-edits", "starter.kit")));
            Assert.Contains("Iron starter  <size=12><color=#b4a990>preset · 8 items", g.Run("click Reset to Default"));
            Assert.False(Directory.EnumerateFiles(Path.Combine(g.Config, "CombatTrainer", "kits-preset-edits")).Any());
            Assert.True(File.Exists(Shipped));
        }

        [Fact]
        public void AuthorModeWritesAndShipsIntoTheModFolder()
        {
            var shipped = File.ReadAllText(Shipped);
            // AuthorMode is a static setting, so the finally block turns it off and restores the
            // shipped text even when an assert fails.
            CombatTrainer.Kits.AuthorMode.Value = true;
            try
            {
                Kits("click Edit", "type 1 Iron v2", "click Save kit");
                Assert.Contains("name=Iron v2", File.ReadAllText(Shipped));
                var w = g.Run("click New empty kit", "type 1 Mine", "click Save kit");
                Assert.Contains("Mine  <size=12><color=#b4a990>yours · 0 items", w);
                Assert.Contains("Mine  <size=12><color=#b4a990>preset · 0 items", g.Run("click Ship with mod"));
                Assert.Empty(Directory.GetFiles(UserKits));
                File.Delete(Assert.Single(Directory.GetFiles(Path.GetDirectoryName(Shipped), "Mine-*.kit")));
            }
            finally
            {
                CombatTrainer.Kits.AuthorMode.Value = false;
                File.WriteAllText(Shipped, shipped);
            }
        }

        [Fact]
        public void MeadButtonsGiveTenOfEach()
        {
            Kits("click Resistances", "click All");
            var inv = Player.m_localPlayer.GetInventory();
            Assert.Equal(20, inv.CountItems("$item_meadfrostresist"));
            Assert.Equal(10, inv.CountItems("$item_meadtamer"));
            Assert.Equal(10, inv.CountItems("$item_meadhealthminor"));
        }

        [Fact]
        public void SkillButtonsSetAndRestoreStoredLevels()
        {
            // The stored string holds id=level pairs split by semicolons. bad and 7=x are skipped,
            // the later 1=35 wins over 1=30, and the trailing newline shows the earlier Knives 50
            // is gone.
            Assert.Contains("No imported skills stored yet", Kits("click Use imported character skills"));
            Assert.Contains("skills: Swords 50, Knives 50", g.Run("click All 50", "status"));
            Player.m_localPlayer.m_customData["combattrainer_skills"] = "1=30;bad;7=x;1=35;8=12.5";
            Assert.Contains("skills: Swords 35, Bows 12.5\n", g.Run("click Use imported character skills", "status"));
        }

        [Fact]
        public void KitFilesNamesAndItemsKeepTheirRules()
        {
            g.Arena();
            var kits = Traverse.Create(typeof(CombatTrainer.Kits));
            var f = Path.Combine(g.Folder, "a.kit");
            File.WriteAllLines(f, new[] { "name=A", "item=Wood|1|5|0|0", "item=Wood|1|5|1|0|0|extra" });
            // The five-field line is rejected and the line with an extra field is kept, so the
            // only item read is the one at x 1.
            Assert.Equal(1, Assert.Single(kits.Method("Read", f).GetValue<Kit>().items).x);
            File.WriteAllLines(f, new[] { "name=B", "item=Wood|x|5|0|0|0" });
            // A quality that is not a number makes Read reject the whole file.
            Assert.Null(kits.Method("Read", f).GetValue<Kit>());
            // Names keep letters and turn spaces into hyphens, so Bow & Arrows! gives Bow--Arrows,
            // and a name with nothing left falls back to kit.
            Assert.StartsWith("Bow--Arrows-", kits.Method("NewFileName", "Bow & Arrows!").GetValue<string>());
            Assert.StartsWith("kit-", kits.Method("NewFileName", "!!").GetValue<string>());
            ItemDrop.ItemData Make(string prefab, int quality, int stack) => kits.Method("Make", prefab, quality, stack).GetValue<ItemDrop.ItemData>();
            // Make caps a 500-wood stack at 50 and lifts a stack of 0 to 1. It gives wood quality
            // 1 and a sword at quality 0 quality 1. A sword keeps quality 6 even though the Items
            // tab offers only 1 to 4, and an unknown prefab gives null.
            Assert.Equal(50, Make("Wood", 1, 500).m_stack);
            Assert.Equal(1, Make("Wood", 5, 0).m_stack);
            Assert.Equal(1, Make("Wood", 5, 0).m_quality);
            Assert.Equal(1, Make("SwordIron", 0, 1).m_quality);
            Assert.Equal(6, Make("SwordIron", 6, 1).m_quality);
            Assert.Null(Make("Nothing", 1, 1));
        }
    }
}
