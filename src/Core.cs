/*
 * Turns chosen worlds into flat combat-training arenas through Harmony patches on the game's
 * world, zone, spawn and menu code. A world counts as an arena if its uid is in a list file or its
 * name matches the configured name. WorldGenerator.Initialize sets the shared Plugin.Active flag
 * and Deitialize clears it, and each terrain, spawn, raid and environment patch reads that flag.
 * On the new-world screen, a cloned toggle marks the world once it is saved. Entering an arena
 * with a character not on the trainer list is held back by two confirmation popups before the
 * profile is recorded.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using Debug = UnityEngine.Debug;

namespace CombatTrainer
{
  [BepInPlugin("garlerex.CombatTrainer", "CombatTrainer", "0.5.7")]
  public class Plugin : BaseUnityPlugin
  {
    internal static ConfigEntry<string> WorldName;
    internal static ConfigEntry<float> GroundHeight;
    internal static bool Active;

    /// <summary>
    /// World uids, one per line; each line is compared whole against World.m_uid.ToString().
    /// </summary>
    static string ListPath => Path.Combine(Paths.ConfigPath, "CombatTrainer.worlds.txt");

    /// <summary>
    /// Drops spaces (not other whitespace) and lowercases invariantly, so "Combat Trainer" equals
    /// "combattrainer"; null becomes empty.
    /// </summary>
    static string Norm(string s) => (s ?? "").Replace(" ", "").ToLowerInvariant();

    /// <summary>
    /// Menu worlds never count; otherwise a listed uid or a normalised name match is enough. The
    /// list file is re-read on every call.
    /// </summary>
    internal static bool IsArena(World w)
    {
      if (w == null || w.m_menu) return false;
      if (File.Exists(ListPath) && File.ReadAllLines(ListPath).Contains(w.m_uid.ToString())) return true;
      return Norm(w.m_name) == Norm(WorldName.Value);
    }

    static string TrainersPath => Path.Combine(Paths.ConfigPath, "CombatTrainer.trainers.txt");

    /// <summary>
    /// Profile file names matched as whole lines; with no file, no profile is a trainer.
    /// </summary>
    internal static bool IsTrainerProfile(string file) => File.Exists(TrainersPath)
      && File.ReadAllLines(TrainersPath).Contains(file);

    internal static void AddTrainerProfile(string file)
    {
      // The check keeps duplicate lines out; the first append creates the file.
      if (!IsTrainerProfile(file)) File.AppendAllText(TrainersPath, file + Environment.NewLine);
    }

    internal static void MarkArena(World w)
    {
      // Going through IsArena means a world that already matches by name is not written to the
      // list, though the log line is still written.
      if (!IsArena(w)) File.AppendAllText(ListPath, w.m_uid + Environment.NewLine);
      Debug.Log("[CombatTrainer] marked as arena: " + w.m_name + " (" + w.m_uid + ")");
    }

    void Awake()
    {
      WorldName = Config.Bind("World", "Training World Name", "CombatTrainer", "Only a world with this name becomes the training arena (case and spaces ignored).");
      GroundHeight = Config.Bind("World", "Ground Height", 34f, "Arena ground height in metres (water is at 30).");
      Kits.AuthorMode = Config.Bind("Kits", "Author Mode", false, "Edits to preset kits save into the mod's own kits folder (to ship them), and your kits get a Ship with mod button.");

      Game.isModded = true;
      // PatchAll applies every [HarmonyPatch] class in this assembly, which includes all the patch
      // classes below.
      new Harmony("local.combattrainer").PatchAll();
    }

    /// <summary>
    /// Unity's per-frame Update and OnGUI are forwarded to the static Trainer whether or not an
    /// arena is loaded.
    /// </summary>
    void Update() => Trainer.Update();

    void OnGUI() => Trainer.OnGUI();
  }

  // is this the training world?
  [HarmonyPatch(typeof(WorldGenerator), "Initialize")]
  static class DetectWorld
  {
    static void Postfix(World world)
    {
      // Sets the flag that every arena patch below checks.
      Plugin.Active = Plugin.IsArena(world);
      if (Plugin.Active) Debug.Log("[CombatTrainer] training world loaded: " + world.m_name);
    }
  }

  // entering the arena swaps your character into a trainer, so always ask first:
  // one character, one world, forever. A character already in the trainer list joins
  // normally.
  [HarmonyPatch(typeof(FejdStartup), "OnWorldStart")]
  static class AskBeforeArena
  {
    /// <summary>
    /// One-shot bypass: set just before the re-entrant OnWorldStart call so that call goes straight
    /// through instead of asking again.
    /// </summary>
    static bool allowOnce;

    static bool Prefix(FejdStartup __instance)
    {
      if (allowOnce) { allowOnce = false; return true; }

      // Private FejdStartup fields are read by name; a missing list or out-of-range index lets the
      // vanilla start go ahead untouched.
      var t = Traverse.Create(__instance);
      var world = t.Field("m_world").GetValue<World>();
      var profiles = t.Field("m_profiles").GetValue<List<PlayerProfile>>();
      int idx = t.Field("m_profileIndex").GetValue<int>();

      if (!Plugin.IsArena(world) || profiles == null || idx < 0 || idx >= profiles.Count)
        return true; // normal world: don't touch anything

      var pr = profiles[idx];
      if (Plugin.IsTrainerProfile(pr.GetFilename())) return true; // already a trainer: normal entry

      // already played as a real character before? (has save data)
      var data = Traverse.Create(pr).Field("m_playerData").GetValue<byte[]>();
      // save data carrying the trainer marker means it was one before
      // (safety net for lost list entries)
      if (data != null && Encoding.UTF8.GetString(data).Contains(Trainer.TrainerKey))
      {
        // Restores a missing list entry so later entries skip the popups.
        Plugin.AddTrainerProfile(pr.GetFilename());
        return true;
      }
      // Any stored player data counts as played, which adds the red warning to the first popup.
      bool played = data != null;

      string body = world.m_name + " is a Combat Trainer Arena. Characters that enter it become trainers and can never join normal worlds again.\n\n" +
        (played ? "<color=#ff6060>" + pr.GetName() + " has already been played: this looks like a real character. Make a new character for training instead.</color>\n\n" : "") +
        "Turn " + pr.GetName() + " into a trainer and enter?";

      // Only Yes on both popups restarts the world start; No on either just closes it and leaves
      // the player in the menu.
      UnifiedPopup.Push(new YesNoPopup(
        "Combat Trainer Arena", body,
        () =>
        {
          UnifiedPopup.Pop();
          // no undo: say it once more before committing forever
          string msg = "Are you absolutely sure?";
          string second = pr.GetName() + " will be a trainer forever and can never join a normal world again. This can't be undone.\n\n" +
            "Enter " + world.m_name + " with " + pr.GetName() + "?";

          UnifiedPopup.Push(new YesNoPopup(msg, second,
            () =>
            {
              UnifiedPopup.Pop();
              Plugin.AddTrainerProfile(pr.GetFilename());
              allowOnce = true;
              __instance.OnWorldStart(); // loads the character and comes back through here
            },
            () => UnifiedPopup.Pop(), false, false));
        },
        () => UnifiedPopup.Pop(), false, false));
      return false; // ask first, load after
    }
  }

  [HarmonyPatch(typeof(WorldGenerator), "Deitialize")]
  static class LeaveWorld
  {
    /// <summary>
    /// Resetting on teardown lets patched methods behave normally once the arena world is gone.
    /// </summary>
    static void Postfix() => Plugin.Active = false;
  }

  // --- the arena terrain: flat, one biome, nothing but a pleasant day ---

  [HarmonyPatch(typeof(WorldGenerator), "GetBiome", new Type[] { typeof(float), typeof(float), typeof(float), typeof(bool) })]
  static class FlatBiome
  {
    // While active, every biome query answers Meadows and returning false skips the original.
    static bool Prefix(ref Heightmap.Biome __result)
    {
      if (!Plugin.Active) return true;
      __result = Heightmap.Biome.Meadows;
      return false;
    }
  }

  [HarmonyPatch(typeof(WorldGenerator), "GetBiomeHeight")]
  static class FlatHeight
  {
    /// <summary>
    /// The out mask must be assigned on every path. While active, the height is the configured
    /// constant, 34 by default, so the whole world is flat.
    /// </summary>
    static bool Prefix(ref float __result, out Color mask)
    {
      mask = Color.black;
      if (!Plugin.Active) return true;
      __result = Plugin.GroundHeight.Value;
      return false;
    }
  }

  // keep only the start temple place, so it spawns on every fresh character
  [HarmonyPatch(typeof(ZoneSystem), "GenerateLocations")]
  static class OnlyStartTemple
  {
    static void Prefix(ZoneSystem __instance)
    {
      if (!Plugin.Active) return;
      foreach (var loc in __instance.m_locations)
        if (loc.m_prefabName != Game.instance.m_StartLocation)
          loc.m_enable = false;
    }
  }

  [HarmonyPatch(typeof(ZoneSystem), "PlaceVegetation")]
  static class NoVegetation
  {
    /// <summary>
    /// Same pattern as the next two patches: returning !Active skips the original only inside an
    /// arena.
    /// </summary>
    static bool Prefix() => !Plugin.Active;
  }

  [HarmonyPatch(typeof(SpawnSystem), "UpdateSpawning")]
  static class NoNaturalSpawns
  {
    static bool Prefix() => !Plugin.Active;
  }

  [HarmonyPatch(typeof(RandEventSystem), "UpdateRandomEvent")]
  static class NoRaids
  {
    static bool Prefix() => !Plugin.Active;
  }

  // clear sky at midday for the local player
  [HarmonyPatch(typeof(Player), "OnSpawned")]
  static class ClearMidday
  {
    static void Postfix(Player __instance)
    {
      // Only the local player's own spawn changes the environment, and only when EnvMan exists.
      if (!Plugin.Active || __instance != Player.m_localPlayer || EnvMan.instance == null) return;
      EnvMan.instance.SetForceEnvironment("Clear");
      // Debug time of day pins the clock to m_debugTime, a fraction of the day where 0.5 is
      // midday.
      EnvMan.instance.m_debugTimeOfDay = true;
      EnvMan.instance.m_debugTime = 0.5f; // midday
    }
  }

  // --- character select: opt-in per new world ---

  [HarmonyPatch(typeof(FejdStartup), "OnWorldNew")]
  static class ArenaCheckbox
  {
    /// <summary>
    /// Built once and reused on later visits to the new-world panel; static so MarkNewWorld can
    /// read its state.
    /// </summary>
    internal static Toggle Box;

    static void Postfix(FejdStartup __instance)
    {
      if (Box == null)
      {
        // clone the vanilla public-server toggle row (label + checkbox)
        var seed = (RectTransform)__instance.m_newWorldSeed.transform;
        var row = UnityEngine.Object.Instantiate(__instance.m_publicServerToggle.gameObject, seed.parent, false);
        row.name = "CombatTrainerToggle";
        foreach (var comp in row.GetComponentsInChildren<MonoBehaviour>(true))
          if (comp.GetType().Name == "Localize") UnityEngine.Object.Destroy(comp); // vanilla key would override our text
        Box = row.GetComponent<Toggle>();
        // A fresh event drops the listeners cloned from the public-server toggle, so this row no
        // longer drives that setting.
        Box.onValueChanged = new Toggle.ToggleEvent();
        Box.onValueChanged.AddListener(on =>
        {
          // Only switching on asks; No sets isOn back to false, which fires this listener again
          // with false and returns at once.
          if (!on) return;
          UnifiedPopup.Push(new YesNoPopup("Combat Trainer Arena",
            "This world becomes a flat training arena.\n\nPlay it with a NEW character made just for training. Any character that enters becomes a trainer and can never join normal worlds again.\n\nYour real characters stay safe: the trainer copies them read-only from the F8 menu.\n\nMake this an arena world?",
            () => UnifiedPopup.Pop(), () => { UnifiedPopup.Pop(); Box.isOn = false; }, false, false));
        });
        foreach (var t in row.GetComponentsInChildren<TMP_Text>(true))
          t.text = "Combat Trainer Arena";

        // row placement just under the seed field, pivoted to its top-left corner
        var rt = (RectTransform)row.transform;
        rt.anchorMin = seed.anchorMin;
        rt.anchorMax = seed.anchorMax;
        rt.pivot = new Vector2(0f, 1f);
        // Moves from the seed's pivot to its bottom-left corner, then 12 lower. Example: a 400x40
        // seed with pivot (0.5,0.5) gives an offset of (-200, -32).
        rt.anchoredPosition = seed.anchoredPosition + new Vector2(-seed.rect.width * seed.pivot.x, -seed.rect.height * seed.pivot.y - 12f);
        row.SetActive(true);
      }
      // Reset on every visit so each new world starts unticked.
      Box.interactable = true;
      // match the toggle color the menu uses
      var tc = Traverse.Create(__instance).Field("m_toggleColor").GetValue<Color>();
      foreach (var t in Box.GetComponentsInChildren<TMP_Text>(true)) t.color = tc;
      Box.isOn = false;
    }
  }

  // mark once the world is really added to the saved world list
  [HarmonyPatch(typeof(FejdStartup), "OnNewWorldDone")]
  static class MarkNewWorld
  {
    /// <summary>
    /// Captures m_world before the vanilla handler runs, so the postfix can tell whether a new
    /// world object was set.
    /// </summary>
    static void Prefix(FejdStartup __instance, out World __state)
      => __state = Traverse.Create(__instance).Field("m_world").GetValue<World>();

    static void Postfix(FejdStartup __instance, World __state)
    {
      var world = Traverse.Create(__instance).Field("m_world").GetValue<World>();
      // If m_world is unchanged or null, or the box is unticked, nothing is marked.
      if (world != null && world != __state && ArenaCheckbox.Box != null && ArenaCheckbox.Box.isOn)
        Plugin.MarkArena(world);
    }
  }
}
