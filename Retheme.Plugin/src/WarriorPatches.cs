using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// Warrior combat wiring. The block channel is surrounded on three sides: the kit
/// opens and closes it, its foes are forced onto the warrior so that it is really
/// struck, and the two framework stamina calls it overrides go dormant while it is
/// open. Depth sits in WarriorGame; this file is only where the game is told.
/// </summary>
[HarmonyPatch(typeof(Humanoid), "BlockAttack")]
internal static class WarriorBlockPatch
{
    /// <summary>
    /// The prefix hands BeginBlock's state to the finalizer through __state, so EndBlock always
    /// receives the state from the same call.
    /// </summary>
    private static void Prefix(Humanoid __instance, HitData hit, out WarriorGame.BlockState __state)
    {
        __state = WarriorGame.BeginBlock(__instance, hit);
    }

    /// <summary>
    /// A Harmony finalizer runs even when BlockAttack throws, so every block that BeginBlock opened
    /// is also closed.
    /// </summary>
    private static void Finalizer(Humanoid __instance, HitData hit, Character attacker,
        bool __result, WarriorGame.BlockState __state)
    {
        WarriorGame.EndBlock(__instance, hit, attacker, __result, __state);
    }
}

[HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage")]
internal static class WarriorBlockCostPatch
{
    private static void Postfix(SEMan __instance, ref float staminaUse)
    {
        // Only the local player's SEMan is adjusted, and only while a block is open. Other
        // characters keep the framework cost.
        if (!WarriorGame.InBlock || Player.m_localPlayer == null ||
            __instance != Player.m_localPlayer.GetSEMan())
        {
            return;
        }
        staminaUse = WarriorGame.ModifyBlockCost(Player.m_localPlayer, staminaUse);
    }
}

[HarmonyPatch(typeof(Attack), "GetAttackStamina")]
internal static class WarriorAttackStaminaPatch
{
    private static void Postfix(Attack __instance, ref float __result, Character ___m_character,
        ItemDrop.ItemData ___m_weapon)
    {
        // Only the local player's attacks are changed, and only when the class is warrior.
        if (___m_character != Player.m_localPlayer || !ClassGate.IsWarrior)
        {
            return;
        }
        // Only Horizontal, Vertical and Area attacks are scaled. Any other attack type keeps the
        // framework's stamina cost.
        if (__instance.m_attackType != Attack.AttackType.Horizontal &&
            __instance.m_attackType != Attack.AttackType.Vertical &&
            __instance.m_attackType != Attack.AttackType.Area)
        {
            return;
        }
        __result *= WarriorGame.AttackStaminaMultiplier(BerserkerGame.Classify(___m_weapon));
    }
}

/// <summary>
/// Records the warrior's stamina spending with the kit. Spends inside a block and
/// those made while WarriorGame.Suppress is set are left out.
/// </summary>
[HarmonyPatch(typeof(Player), "UseStamina")]
internal static class WarriorStaminaSpentPatch
{
    private static void Postfix(Player __instance, float v)
    {
        // Three cases are skipped: spends inside a block, spends while Suppress is set, and spends
        // by a player WarriorGame does not own.
        if (WarriorGame.InBlock || WarriorGame.Suppress || !WarriorGame.Owns(__instance))
        {
            return;
        }
        // The kit is given v scaled by the game's stamina rate. For example, 10 at a rate of 0.5
        // is noted as 5.
        WarriorGame.Kit.NoteStaminaSpent(v * Game.m_staminaRate);
    }
}

[HarmonyPatch(typeof(Player), "SetMaxStamina")]
internal static class WarriorMaxStaminaPatch
{
    private static void Prefix(Player __instance, ref float stamina, bool flashBar)
    {
        // Only calls with flashBar set get the bonus. Other calls pass their value through
        // unchanged.
        if (!flashBar || !WarriorGame.Owns(__instance))
        {
            return;
        }
        var build = WarriorGame.Build;
        // With no build, no bonus is added.
        if (build != null)
        {
            stamina += WarriorGame.Kit.Maths.MaxStaminaBonus(build);
        }
    }
}

/// <summary>
/// Keeps a forced foe aimed at the local player: whenever WarriorGame reports the AI
/// as forced, its target creature is set to the player before the target update runs.
/// </summary>
[HarmonyPatch(typeof(MonsterAI), "UpdateTarget")]
internal static class WarriorForcedTargetPatch
{
    /// <summary>
    /// A by-reference accessor, so the private target field can be written directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<MonsterAI, Character> Target =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");

    /// <summary>
    /// This runs as a prefix, so UpdateTarget already sees the player as its target.
    /// </summary>
    private static void Prefix(MonsterAI __instance)
    {
        if (Player.m_localPlayer == null || !WarriorGame.IsForced(__instance))
        {
            return;
        }
        Target(__instance) = Player.m_localPlayer;
    }
}
