/*
 * Harmony patches hook game methods and pass Berserker events and numbers to BerserkerGame.
 * Prefixes that return false replace the game's adrenaline gain and stagger. Postfixes rewrite
 * results such as max adrenaline, attack stamina and health regen, and hit hooks report structure
 * hits, consumed items, landed hits and damage taken. Most patches act only for the local player
 * with the Berserker class active, checked through ClassGate.IsBerserker or BerserkerGame.Owns.
 * The melee and block hooks raise the shared InMelee and InBlock flags in a prefix and lower them
 * in a finalizer, so each flag is up only while that game method runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>Structure-Fury signal on Damage(HitData) of destructibles, trees, logs and rocks.</summary>
    [HarmonyPatch]
    internal static class StructureFuryPatch
    {
        /// <summary>
        /// Harmony calls this to collect the targets, and one postfix is attached to the
        /// Damage(HitData) overload of each of the five types.
        /// </summary>
        static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (var t in new[] { typeof(Destructible), typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5) })
            {
                var m = AccessTools.Method(t, "Damage", new[] { typeof(HitData) });
                // A type without that overload yields nothing, so the patch still applies to the
                // rest instead of failing.
                if (m != null) yield return m;
            }
        }

        /// <summary>
        /// Runs after the game's own damage handling for every hit on these objects; no attacker or
        /// class check is made here.
        /// </summary>
        static void Postfix(HitData hit) => BerserkerGame.OnStructureHit(hit);
    }

    /// <summary>A successfully consumed item is handed to the Berserker game.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.ConsumeItem))]
    internal static class MeadFuryPatch
    {
        static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            // __result is the game's return value, and the item is reported only when the consume
            // call returned true.
            if (__result)
            {
                BerserkerGame.OnConsumed(__instance, item);
            }
        }
    }

    /// <summary>The Berserker's adrenaline maximum is the Fury cap.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetMaxAdrenaline))]
    internal static class GetMaxAdrenalinePatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Replaces the game's maximum only for the owned player; a Meter.Cap of 100 makes the
            // bar's maximum 100 whatever the game computed.
            if (BerserkerGame.Owns(__instance)) __result = BerserkerGame.Meter.Cap;
        }
    }

    /// <summary>The Berserker's adrenaline gains go to the Fury meter instead.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.AddAdrenaline))]
    internal static class AddAdrenalinePatch
    {
        static bool Prefix(Player __instance, float v)
        {
            // Returning true lets the game add adrenaline normally for any player the Berserker
            // game does not own.
            if (!BerserkerGame.Owns(__instance)) return true;
            BerserkerGame.NativeAdd(__instance, v);
            // Returning false skips the game's AddAdrenaline, so the amount goes through NativeAdd
            // only and is not added twice.
            return false;
        }
    }

    /// <summary>Marks the local Berserker's melee swing and the weapon class that made it.</summary>
    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class MeleeScopePatch
    {
        static void Prefix(Character ___m_character, ItemDrop.ItemData ___m_weapon)
        {
            // ___m_character and ___m_weapon are the Attack's private fields, injected by Harmony.
            if (___m_character != Player.m_localPlayer || !ClassGate.IsBerserker) return;
            BerserkerGame.InMelee = true;
            BerserkerGame.MeleeWeapon = BerserkerGame.Classify(___m_weapon);
        }

        /// <summary>
        /// A finalizer runs even when DoMeleeAttack throws, so InMelee cannot stay true; it clears
        /// the flag after every melee attack, not only the Berserker's.
        /// </summary>
        static void Finalizer() => BerserkerGame.InMelee = false;
    }

    /// <summary>Outgoing horizontal, vertical and area attacks of the local Berserker get the class's damage modifiers.</summary>
    [HarmonyPatch(typeof(Attack), "ModifyDamage")]
    internal static class AttackDamagePatch
    {
        static void Postfix(Attack __instance, HitData hitData, Character ___m_character)
        {
            if (___m_character != Player.m_localPlayer || !ClassGate.IsBerserker) return;
            var t = __instance.m_attackType;
            // Other attack types, such as projectile attacks, leave the damage untouched.
            if (t != Attack.AttackType.Horizontal && t != Attack.AttackType.Vertical && t != Attack.AttackType.Area) return;
            BerserkerGame.ModifyOutgoing(hitData);
        }
    }

    /// <summary>Attack stamina cost is reduced by the Berserker's stamina saving.</summary>
    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class AttackStaminaPatch
    {
        static void Postfix(ref float __result, Character ___m_character)
        {
            if (___m_character != Player.m_localPlayer || !ClassGate.IsBerserker) return;
            // Clamp01 keeps the multiplier between 0 and 1. A saving of 0.25 turns a cost of 20
            // into 15, a saving of 1.5 clamps to 1 and makes the attack free, and a negative
            // saving leaves the cost unchanged.
            __result *= 1f - Mathf.Clamp01(BerserkerGame.StaminaSaving());
        }
    }

    /// <summary>Reports a secondary attack started by the Berserker's player.</summary>
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    internal static class SecondaryStartPatch
    {
        static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only a secondary attack that actually started, with the game returning true, is
            // reported, and only for the owned player; primary attacks and other humanoids are
            // ignored.
            if (__result && secondaryAttack && __instance is Player p && BerserkerGame.Owns(p)) BerserkerGame.OnSecondaryStarted();
        }
    }

    /// <summary>Adds the Berserker's level-based bonus to max stamina.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetMaxStamina))]
    internal static class MaxStaminaPatch
    {
        static void Prefix(Player __instance, ref float stamina, bool flashBar)
        {
            // The bonus is added only on calls with flashBar set, and only for the owned player.
            if (!flashBar || !BerserkerGame.Owns(__instance)) return;
            // The argument is raised before the game stores it; a base of 100 with a bonus of 15
            // at the current level is set as 115.
            stamina += BerserkerGame.Math.MaxStaminaBonus(RethemePlugin.State.Level);
        }
    }

    /// <summary>Incoming damage to the local Berserker.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    internal static class BerserkerIncomingPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // As a prefix, ModifyIncoming can change the hit before the game applies it.
            if (__instance == Player.m_localPlayer && ClassGate.IsBerserker) BerserkerGame.ModifyIncoming(hit);
        }
    }

    /// <summary>Writes the Fury value into the adrenaline label.</summary>
    [HarmonyPatch(typeof(Hud), "UpdateAdrenaline")]
    internal static class FuryLabelPatch
    {
        /// <summary>
        /// Cached handle for the label's text property, looked up from the label's runtime type and
        /// looked up again on each call while it is still null.
        /// </summary>
        static PropertyInfo _text;

        static void Postfix(Player player, Component ___m_adrenalineText)
        {
            if (___m_adrenalineText == null || !BerserkerGame.Owns(player)) return;
            _text ??= ___m_adrenalineText.GetType().GetProperty("text");
            // Overwrites the text the game has just written; a meter value of 42 shows as "Fury
            // 42".
            _text?.SetValue(___m_adrenalineText, "Fury " + BerserkerGame.Meter.Value);
        }
    }

    /// <summary>The local Berserker's hit lands on a target.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BerserkerRendPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            // Reported before the game processes the hit, for any target, when the attacker is the
            // local player and the Berserker is active.
            if (!ClassGate.IsBerserker || hit.GetAttacker() != Player.m_localPlayer) return;
            BerserkerGame.OnHitLanded(__instance, hit);
        }
    }

    /// <summary>The local player was hurt.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class BerserkerDamageTakenPatch
    {
        static void Postfix(Character __instance, HitData hit)
        {
            // Shares RPC_Damage with BerserkerRendPatch but runs afterwards as a postfix, and it
            // fires for the local player whatever the active class.
            if (__instance is Player p && p == Player.m_localPlayer) BerserkerGame.OnDamageTaken(p, hit);
        }
    }

    /// <summary>Marks the local player's block while it resolves.</summary>
    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class BerserkerBlockScopePatch
    {
        static void Prefix(Humanoid __instance)
        {
            if (__instance == Player.m_localPlayer) BerserkerGame.InBlock = true;
        }

        /// <summary>
        /// Lowers InBlock after every BlockAttack call, including one that throws.
        /// </summary>
        static void Finalizer() => BerserkerGame.InBlock = false;
    }

    /// <summary>Skips the stagger while the Berserker's kit makes it stagger-immune or the immunity flag is up.</summary>
    [HarmonyPatch(typeof(Character), "Stagger")]
    internal static class BerserkerStaggerPatch
    {
        /// <summary>
        /// Count of skipped staggers, shared with BerserkerRpcStaggerPatch.
        /// </summary>
        internal static int Blocked;

        static bool Prefix(Character __instance)
        {
            // Both immunity sources need the owned player and a current Build; with no Build the
            // stagger goes ahead.
            if (__instance is Player p && BerserkerGame.Owns(p) && BerserkerGame.Build is { } build)
            {
                bool iron = BerserkerGame.Kit.StaggerImmune(build, BerserkerGame.Now);
                bool lastStand = BerserkerGame.Immune;
                if (iron || lastStand)
                {
                    Blocked++;
                    // Returning false cancels the game's Stagger for this call.
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>The same immunity for the stagger RPC.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Stagger")]
    internal static class BerserkerRpcStaggerPatch
    {
        static bool Prefix(Character __instance)
        {
            // Same test as BerserkerStaggerPatch.Prefix, on the RPC path, and counted in the same
            // Blocked total.
            if (__instance is Player p && BerserkerGame.Owns(p) && BerserkerGame.Build is { } build
                && (BerserkerGame.Kit.StaggerImmune(build, BerserkerGame.Now) || BerserkerGame.Immune))
            {
                BerserkerStaggerPatch.Blocked++;
                return false;
            }
            return true;
        }
    }

    /// <summary>The Berserker's health regen passive.</summary>
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
    internal static class BerserkerHealthRegenPatch
    {
        /// <summary>
        /// Typed accessor for SEMan's private m_character field, built once for the type.
        /// </summary>
        static readonly AccessTools.FieldRef<SEMan, Character> Owner = AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        /// <summary>
        /// The multiplier scales the value the game has already computed; a passive multiplier of
        /// 1.2 turns 1.5 into 1.8.
        /// </summary>
        static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            if (Owner(__instance) is Player p && BerserkerGame.Owns(p) && BerserkerGame.Build is { } build)
                regenMultiplier *= Passives.Multiplier(ClassIds.Berserker, PassiveStat.HealthRegen, build.Level);
        }
    }
}
