/*
 * Harmony patches that adjust the game for the trainer. While the menu is open, camera scroll
 * zoom, key and button reads, player and controller input are blocked and the cursor is freed.
 * While the plugin is active, they freeze spawned creatures, speed up and relocate respawns, skip
 * tombstones and skill loss on death, repair gear after kills and deaths, heal after eating, and
 * restore saved inventory row counts on load. Several share static flags on Trainer, and the death
 * prefix leaves a position that the next spawn point search uses once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace CombatTrainer;

[HarmonyPatch(typeof(GameCamera), "UpdateCamera")]
static class NoZoomInMenu
{
    static float Scroll() => Trainer.MenuOpen ? 0 : ZInput.GetMouseScrollWheel();

    /// <summary>
    /// Swaps every call to GetMouseScrollWheel in UpdateCamera for Scroll, which returns 0 while
    /// the menu is open, so scrolling the menu does not zoom.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
    {
        MethodInfo from = AccessTools.Method(typeof(ZInput), nameof(ZInput.GetMouseScrollWheel));
        MethodInfo to = AccessTools.Method(typeof(NoZoomInMenu), nameof(Scroll));
        foreach (CodeInstruction c in code)
        {
            if ((c.opcode == OpCodes.Call || c.opcode == OpCodes.Callvirt) && Equals(c.operand, from)) c.operand = to;
            yield return c;
        }
    }
}

[HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
static class FreezeMonsters
{
    /// <summary>
    /// Only creatures in the trainer's spawned set are held while frozen; returning false skips the
    /// game's AI update and reports false.
    /// </summary>
    static bool Prefix(MonsterAI __instance, ref bool __result)
    {
        if (!Trainer.Frozen || !Trainer.Spawned.Contains(__instance)) return true;
        __instance.StopMoving();
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
static class FreezeAnimals
{
    static bool Prefix(AnimalAI __instance, ref bool __result)
    {
        if (!Trainer.Frozen || !Trainer.Spawned.Contains(__instance)) return true;
        __instance.StopMoving();
        __result = false;
        return false;
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
static class Arrive
{
    /// <summary>
    /// Runs for the local player only: inside the arena the trainer takes over, and a trainer
    /// character spawning anywhere else is shown a notice and flagged to be removed.
    /// </summary>
    static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;
        if (Plugin.Active)
        {
            Trainer.OnArrive(__instance);
            return;
        }
        if (Trainer.IsTrainer(__instance))
        {
            __instance.Message(MessageHud.MessageType.Center, "Trainer characters can only enter Combat Trainer Arena worlds");
            Trainer.KickPending = true;
        }
    }
}

[HarmonyPatch(typeof(Player), "OnDeath")]
static class RememberDeath
{
    /// <summary>
    /// Runs before the game's death handling: stores the death position for DeathSpot, closes the
    /// menu, unfreezes creatures and repairs gear.
    /// </summary>
    static void Prefix(Player __instance)
    {
        if (!Plugin.Active || __instance != Player.m_localPlayer) return;
        Trainer.DiedHere = true;
        Trainer.MenuOpen = false;
        Trainer.Frozen = false;
        DeathSpot.Pos = __instance.transform.position;
        Trainer.RepairAll(__instance);
    }
}

[HarmonyPatch(typeof(Player), "Load")]
static class KeepExtraRows
{
    /// <summary>
    /// The inventory is at nine rows while the save is read, then reduced to the stored "invrows"
    /// value clamped to 4..9: "7" keeps seven, "12" gives nine, missing or unreadable gives four.
    /// </summary>
    static void Prefix(Player __instance)
    {
        if (Plugin.Active) __instance.GetInventory().SetHeight(9);
    }
    static void Postfix(Player __instance)
    {
        if (!Plugin.Active) return;
        __instance.GetInventory().SetHeight(__instance.TryGetUniqueKeyValue("invrows", out var s) && int.TryParse(s, out var v) ? Mathf.Clamp(v, 4, 9) : 4);
    }
}

[HarmonyPatch]
static class MuteGameKeys
{
    /// <summary>
    /// Patches every static bool ZInput overload with one of these names, so each key and button
    /// read returns false while the menu is open.
    /// </summary>
    static IEnumerable<MethodBase> TargetMethods()
    {
        string[] names = { "GetButton", "GetButtonDown", "GetButtonUp", "GetKey", "GetKeyDown", "GetKeyUp" };
        return AccessTools.GetDeclaredMethods(typeof(ZInput)).Where(m => m.IsStatic && m.ReturnType == typeof(bool) && names.Contains(m.Name)).Cast<MethodBase>();
    }
    static void Postfix(ref bool __result)
    {
        if (Trainer.MenuOpen) __result = false;
    }
}

[HarmonyPatch(typeof(Character), "OnDeath")]
static class RepairOnKill
{
    /// <summary>
    /// Any non-player death, such as a killed training target, repairs the local player's gear.
    /// </summary>
    static void Postfix(Character __instance)
    {
        if (Plugin.Active && __instance is not Player && Player.m_localPlayer != null) Trainer.RepairAll(Player.m_localPlayer);
    }
}

[HarmonyPatch(typeof(Player), "EatFood")]
static class HealAfterEating
{
    static void Postfix(Player __instance, bool __result)
    {
        if (__result && Plugin.Active && __instance == Player.m_localPlayer) Trainer.HealSoon();
    }
}

[HarmonyPatch(typeof(Game), "RequestRespawn")]
static class QuickRespawn
{
    /// <summary>
    /// Only respawns after death are shortened, to at most two seconds.
    /// </summary>
    static void Prefix(ref float delay, bool afterDeath)
    {
        if (Plugin.Active && afterDeath) delay = Mathf.Min(delay, 2f);
    }
}

[HarmonyPatch(typeof(Game), "FindSpawnPoint")]
static class DeathSpot
{
    internal static Vector3? Pos;
    /// <summary>
    /// Out parameters are assigned before the early return as C# requires; the stored death
    /// position is used once, lifted to ground height when below it plus 0.25, then cleared.
    /// </summary>
    static bool Prefix(out Vector3 point, out bool usedLogoutPoint, ref bool __result)
    {
        point = Vector3.zero;
        usedLogoutPoint = false;
        if (!Plugin.Active || Pos == null) return true;
        point = Pos.Value;
        if (ZoneSystem.instance.GetGroundHeight(point, out var h) && point.y < h) point.y = h;
        point.y += 0.25f;
        usedLogoutPoint = true;
        Pos = null;
        __result = true;
        return false;
    }
}

[HarmonyPatch(typeof(Player), "CreateTombStone")]
static class NoTombstone
{
    /// <summary>
    /// Returning false skips the original while the plugin is active; NoSkillLoss below does the
    /// same.
    /// </summary>
    static bool Prefix() => !Plugin.Active;
}

[HarmonyPatch(typeof(Skills), "OnDeath")]
static class NoSkillLoss
{
    static bool Prefix() => !Plugin.Active;
}

[HarmonyPatch(typeof(Player), "TakeInput")]
static class BlockPlayerInput
{
    /// <summary>
    /// Both TakeInput patches report no input while the menu is open, so movement and actions stop.
    /// </summary>
    static void Postfix(ref bool __result)
    {
        if (Trainer.MenuOpen) __result = false;
    }
}

[HarmonyPatch(typeof(PlayerController), "TakeInput")]
static class BlockControllerInput
{
    static void Postfix(ref bool __result)
    {
        if (Trainer.MenuOpen) __result = false;
    }
}

[HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
static class FreeCursor
{
    /// <summary>
    /// Runs after the game sets the cursor each update, so an open menu keeps it unlocked and
    /// visible.
    /// </summary>
    static void Postfix()
    {
        if (!Trainer.MenuOpen) return;
        ZCursor.LockState = CursorLockMode.None;
        ZCursor.Show();
    }
}
