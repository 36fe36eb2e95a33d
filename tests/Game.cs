// Test helpers: the loader starts the plug-in once for the whole run (as BepInEx does), before
// any game code; each test then plays the example host on a fresh game folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class Game
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ct-" + Guid.NewGuid().ToString("N"));
        public readonly Host Host;
        public string Config => Path.Combine(Folder, "BepInEx", "config");

        /// <summary>The trainer window keeps its state as long as the game runs, so each test starts it afresh.</summary>
        public Game()
        {
            Host = new Host(Folder);
            var t = HarmonyLib.Traverse.Create(typeof(CombatTrainer.Trainer));
            t.Field("Setup").Method("Clear").GetValue();
            t.Field("search").SetValue("");
            t.Field("itemSearch").SetValue("");
            t.Field("distance").SetValue(12f);
            t.Field("tab").SetValue(0);
            t.Field("itemQuality").SetValue(1);
            HarmonyLib.Traverse.Create(typeof(CombatTrainer.Kits)).Field("draft").SetValue(null);
        }

        /// <summary>Plays the commands one a line and returns what the last printed.</summary>
        public string Run(params string[] commands)
        {
            string last = "";
            foreach (var c in commands) last = Host.Run(c);
            return last;
        }

        /// <summary>Bob plays a normal world: a sword and armour equipped, wood, two foods, Swords 30.</summary>
        public void Bob() => Run("character Bob", "newworld Field", "done", "world Field", "start", "pickup SwordIron", "pickup ArmorIronChest",
            "pickup Wood 30", "equip SwordIron", "equip ArmorIronChest", "eat CookedMeat", "eat Bread", "train Swords 30", "logout");

        /// <summary>The creatures around, with their distance to the player.</summary>
        public static List<(Character c, float distance)> Creatures() => Character.GetAllCharacters().Where(c => !(c is Player))
            .Select(c => (c, UnityEngine.Vector3.Distance(c.transform.position, Player.m_localPlayer.transform.position))).ToList();

        /// <summary>A new character enters the arena world as a trainer.</summary>
        public string Arena(string who = "Ann") => Run("character " + who, "newworld CombatTrainer", "done", "world CombatTrainer", "start", "yes", "yes");
    }
}
