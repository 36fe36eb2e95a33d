/*
 * Checks the trainer window: it swallows game input while shown, appears only for trainers in an
 * arena, needs a second click to copy another character, and lets extra inventory rows survive
 * reloads. Status output reports position, camera, cursor and save contents for comparison.
 */
using System.IO;
using CombatTrainer;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WindowTests
    {
        const string Title = "Combat Trainer   ·   X or F8 closes";
        readonly Game g = new Game();

        [Fact]
        public void F8WindowBlocksGameInputWhileOpen()
        {
            g.Arena();
            Assert.Contains(Title, g.Run("key F8"));
            // While the window is open, W and scrolling change nothing: the player stays at spawn,
            // and the camera keeps its distance with the cursor free.
            var open = g.Run("key W", "scroll 5", "status");
            Assert.Contains("at (0.0, 34.0, 0.0)", open);
            Assert.Contains("camera distance 4.0; cursor free, shown", open);
            // Even with W placed straight into ZInput's held keys, every key query and both
            // TakeInput checks report nothing.
            ZInput.m_keys.Add(KeyCode.W);
            ZInput.m_released.Clear();
            Assert.False(ZInput.GetKey(KeyCode.W) || ZInput.GetButton("Forward") || ZInput.GetButtonDown("Forward"));
            Assert.False(Player.m_localPlayer.TakeInput() || Player.m_localPlayer.GetComponent<PlayerController>().TakeInput());
            Assert.DoesNotContain(Title, g.Run("key Escape"));
            // After Escape closes the window, the same W and scroll move the player 0.5 forward
            // and bring the camera to 1.0 with the cursor locked.
            var closed = g.Run("key W", "scroll 5", "status");
            Assert.Contains("at (0.0, 34.0, 0.5)", closed);
            Assert.Contains("camera distance 1.0; cursor locked, hidden", closed);
            Assert.Contains(Title, g.Run("key F8"));
            Assert.DoesNotContain(Title, g.Run("click X"));
            // The X button closes the window, and two F8 presses open it and then close it again.
            Assert.DoesNotContain(Title, g.Run("key F8", "key F8"));
        }

        [Fact]
        public void WindowIsOnlyForTrainersInTheArena()
        {
            g.Run("character Bob", "newworld Field", "done", "world Field", "start");
            Assert.DoesNotContain(Title, g.Run("key F8"));
        }

        [Fact]
        public void CopyTakesTwoClicksAndLeavesTheSourceSaveAlone()
        {
            g.Bob();
            var bobFile = Path.Combine(g.Folder, "characters", "Bob.fch");
            var bobSave = File.ReadAllBytes(bobFile);
            g.Run("character Cid");
            g.Arena();
            var window = g.Run("key F8");
            Assert.Contains("[2:Copy from Bob]  [3:Copy from Cid]", window);
            Assert.DoesNotContain("Re-copy", window);
            // The first click only arms the copy, and nothing is copied until the relabelled
            // button is clicked.
            Assert.Contains("Click again: copy Bob", g.Run("click Copy from Bob"));
            Assert.DoesNotContain("SwordIron", g.Run("status"));
            window = g.Run("click Click again: copy Bob");
            Assert.Contains("Trainer of Bob  [2:Re-copy Bob]", window);
            Assert.DoesNotContain("Copy from Bob", window);
            var s = g.Run("status");
            // Items keep their slot, quality, durability and equipped state, and inventory size,
            // foods, skills and the trainer keys are copied too.
            Assert.Contains("SwordIron x1 q1 at 0,0 durability 200/200 equipped", s);
            Assert.Contains("ArmorIronChest x1 q1 at 1,0 durability 300/300 equipped", s);
            Assert.Contains("Wood x30 q1 at 2,0", s);
            Assert.Contains("inventory 8x4", s);
            Assert.Contains("foods: CookedMeat, Bread", s);
            Assert.Contains("skills: Swords 30", s);
            Assert.Contains("combattrainer_trainer=1, combattrainer_source=Bob", s);
            // The source save stays byte for byte the same.
            Assert.Equal(bobSave, File.ReadAllBytes(bobFile));
            Assert.Contains("Cid has no saved character data.", g.Run("click Copy from Cid", "click Click again: copy Cid"));
        }

        [Fact]
        public void ArenaLoadKeepsItemsOfExtraRows()
        {
            g.Arena();
            var p = Player.m_localPlayer;
            p.SetInventorySize(6);
            p.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone(), new Vector2i(3, 5));
            // Rows beyond the default four keep their items across a logout and restart.
            var s = g.Run("logout", "start", "status");
            Assert.Contains("inventory 8x6", s);
            Assert.Contains("Wood x1 q1 at 3,5", s);
            Player.m_localPlayer.SetInventorySize(12);
            // Asking for 12 rows gives 9 after a reload, and removing the invrows key brings back
            // the default 8x4.
            Assert.Contains("inventory 8x9", g.Run("logout", "start", "status"));
            Player.m_localPlayer.RemoveUniqueKeyValue("invrows");
            Assert.Contains("inventory 8x4", g.Run("logout", "start", "status"));
        }
    }
}
