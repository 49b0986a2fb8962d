/*
 * Harmony patches that connect the game's menu, hover, inventory, input, damage, AI, stagger and
 * skill code to the static session in Training and the window in TrainingWindow. While the window
 * is open, Move-modifier clicks and Ctrl+right-clicks on the player's own grid go to the window's
 * slot, and Escape or hiding the inventory closes it. During a session the local player's inputs
 * are rewritten each frame and their skill gains are scaled and counted. Hits from a dummy do no
 * harm, and a dummy counts as an enemy only while it is being trained on and never staggers.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TrainingDummy;

[HarmonyPatch(typeof(Menu), "Update")]
internal static class EscapePatch
{
    [HarmonyPrefix]
    private static bool Prefix()
    {
        // When the window is closed the menu update runs normally. Returning false after Escape
        // skips it, so that press closes only the window and does not also open the game menu.
        if (!TrainingWindow.IsOpen) return true;
        if (ZInput.GetKeyDown(KeyCode.Escape, true))
        {
            TrainingWindow.Close();
            return false;
        }
        return true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
internal static class DummyHoverTextPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, ref string __result)
    {
        // Any character carrying a TrainingDummyUse component is treated as a dummy, and its own
        // hover text replaces the game's.
        TrainingDummyUse dummy = __instance != null ? __instance.GetComponent<TrainingDummyUse>() : null;
        if (dummy != null) __result = dummy.GetHoverText();
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.GetHoverName))]
internal static class DummyHoverNamePatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, ref string __result)
    {
        // A dummy's hover name is replaced with a fixed string; other characters keep theirs.
        if (__instance != null && __instance.GetComponent<TrainingDummyUse>() != null) __result = "DummySeals";
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
internal static class MoveToSlotPatch
{
    [HarmonyPrefix]
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item, InventoryGrid.Modifier mod)
    {
        // Only Move-modifier clicks on items in the player's own grid are diverted. TryMoveToSlot
        // returning true means the window took the item, so the game's handler is skipped and does
        // not move it a second time.
        if (!TrainingWindow.IsOpen || mod != InventoryGrid.Modifier.Move || item == null || grid != __instance.m_playerGrid) return true;
        return !TrainingWindow.TryMoveToSlot(item);
    }
}

[HarmonyPatch(typeof(InventoryGui), "OnRightClickItem")]
internal static class RightClickSlotPatch
{
    [HarmonyPrefix]
    private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
    {
        if (!TrainingWindow.IsOpen || item == null || grid != __instance.m_playerGrid) return true;
        // Without either Ctrl key held, a right-click keeps its normal game behaviour.
        if (!ZInput.GetKey(KeyCode.LeftControl, true) && !ZInput.GetKey(KeyCode.RightControl, true)) return true;
        return !TrainingWindow.TryMoveToSlot(item);
    }
}

[HarmonyPatch(typeof(InventoryGui), "Hide")]
internal static class HidePatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        // This runs after every inventory hide, whether or not the window was open, so the window
        // never outlives the inventory.
        TrainingWindow.Close();
    }
}

[HarmonyPatch(typeof(Player), "SetControls")]
internal static class ControlsPatch
{
    [HarmonyPrefix]
    private static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun)
    {
        // Only the local player's controls are rewritten; SetControls calls for other characters
        // pass through untouched.
        if (!Training.Active || __instance != Player.m_localPlayer) return;
        Training.Controls(ref movedir, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold, ref jump, ref crouch, ref run, ref autoRun);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class HarmlessPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance, HitData hit)
    {
        try
        {
            if (hit == null || __instance == null || !__instance.IsPlayer()) return;
            Character attacker = hit.GetAttacker();
            if (attacker == null || attacker.GetComponent<TrainingDummyUse>() == null) return;
            // The hit still arrives but carries no damage, push, stagger or status effect. The
            // backstab bonus is 1, so nothing is multiplied, and the hit stays blockable so the
            // player's shield still meets it. Any exception is swallowed so this check never
            // interrupts damage handling.
            hit.m_damage = default(HitData.DamageTypes);
            hit.m_pushForce = 0f;
            hit.m_staggerMultiplier = 0f;
            hit.m_statusEffectHash = 0;
            hit.m_backstabBonus = 1f;
            hit.m_blockable = true;
        }
        catch
        {
        }
    }
}

[HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
internal static class EnemyPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character a, Character b, ref bool __result)
    {
        // This only ever turns true into false. A dummy on either side counts as an enemy only
        // while Training.Swinging holds for that dummy, so AI otherwise ignores it.
        if (!__result) return;
        TrainingDummyUse dummy = null;
        if (a != null) dummy = a.GetComponent<TrainingDummyUse>();
        if (dummy == null && b != null) dummy = b.GetComponent<TrainingDummyUse>();
        if (dummy == null) return;
        __result = Training.Swinging(dummy);
    }
}

[HarmonyPatch(typeof(Character), "Stagger")]
internal static class NoStaggerPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Character __instance)
    {
        // Returning false skips Stagger entirely for dummies; every other character staggers as
        // usual.
        return __instance == null || __instance.GetComponent<TrainingDummyUse>() == null;
    }
}

[HarmonyPatch(typeof(Character), "IsStaggering")]
internal static class NotStaggeringPatch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, ref bool __result)
    {
        // This backs up the Stagger prefix: a dummy never reports that it is staggering.
        if (__result && __instance != null && __instance.GetComponent<TrainingDummyUse>() != null) __result = false;
    }
}

[HarmonyPatch(typeof(Skills), "RaiseSkill")]
internal static class SkillPatch
{
    [HarmonyPrefix]
    private static void Prefix(Skills __instance, ref float factor)
    {
        // Only the local player's own skills are affected, and only in an active, unpaused
        // session. For example, with SkillBonus 2 a factor of 1 becomes 2. Gains counts RaiseSkill
        // calls, not levels.
        if (Training.Active && !Training.Paused && Player.m_localPlayer != null && __instance == Player.m_localPlayer.GetSkills())
        {
            factor *= TrainingDummyPlugin.SkillBonus.Value;
            Training.Gains++;
        }
    }
}
