/*
 * Harmony patches that connect game hooks to NecromancerGame: they scale health regen and max eitr
 * from the build, route hits on and by minions, the revenant and withered targets, forward death,
 * logout, load and save, and fill or drain the bone shield. They also zero stamina costs while the
 * lich is active, attribute spirit-burn ticks to their effect, and dress and steer the revenant
 * and thralls. Several Prefix/Postfix pairs pass a before-value through `__state` so the Postfix
 * can compare or restore it. `LichRunCostPatch` and `ReapingSpiritTickPatch` keep static state
 * across calls.
 */
using System;
using HarmonyLib;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>
    /// Record of one raised minion: its kind, thrall id, type and role, stats, spawn scale and a
    /// damage multiplier.
    /// </summary>
    internal sealed class Minion
    {
        public MinionKind Kind;
        public int ThrallId;
        public ThrallType Type;
        public ThrallRole Role;
        public MinionStats Stats;
        public Vector3 SpawnScale;
        /// <summary>
        /// Defaults to 1, which leaves damage unscaled unless it is set.
        /// </summary>
        public float DamageScale = 1f;
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
    internal static class NecromancerHealthRegenPatch
    {
        /// <summary>
        /// Field reference to SEMan's private `m_character`, built once so each call reads the
        /// owner without per-call reflection.
        /// </summary>
        private static readonly AccessTools.FieldRef<SEMan, Character> Owner =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        private static void Postfix(SEMan __instance, ref float regenMultiplier)
        {
            // The type pattern fails for null and non-player owners, so creatures never reach the
            // regen check.
            if (!(Owner(__instance) is Player player) || !NecromancerGame.HealthRegenActive(player)) return;
            var build = NecromancerGame.Build;
            // Multiplies the multiplier the game already computed, so it stacks with other
            // modifiers; for example 1.2 with a rule result of 1.5 becomes 1.8. A null build
            // leaves it unchanged.
            if (build != null) regenMultiplier *= NecromancerGame.Kit.Rules.HealthRegenMultiplier(build);
        }
    }

    [HarmonyPatch(typeof(Player), "SetMaxEitr")]
    internal static class NecromancerMaxEitrPatch
    {
        private static void Prefix(Player __instance, ref float eitr)
        {
            if (!NecromancerGame.Owns(__instance)) return;
            var build = NecromancerGame.Build;
            // Adds a flat bonus before SetMaxEitr stores the value; for example 40 eitr from gear
            // plus a rule result of 20 stores 60.
            if (build != null) eitr += NecromancerGame.Kit.Rules.MaxEitr(build);
        }
    }

    /// <summary>
    /// High priority makes this prefix run ahead of default-priority prefixes on RPC_Damage.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    [HarmonyPriority(Priority.High)]
    internal static class NecromancerDamagePatch
    {
        private static readonly AccessTools.FieldRef<Character, Vector3> Push =
            AccessTools.FieldRefAccess<Character, Vector3>("m_pushForce");

        private static bool Prefix(Character __instance, HitData hit, out Vector3? __state)
        {
            // A null state tells Postfix there is no push force to restore.
            __state = null;
            if (!ClassGate.IsNecromancer) return true;
            // A suppressed revenant hit is cleared and the original is skipped, so no damage or
            // effects apply.
            if (NecromancerGame.SuppressRevenantHit(__instance)) { UltimateImmunity.ClearHit(hit); return false; }
            if (ReferenceEquals(__instance, NecromancerGame.RevenantChar)) __state = Push(__instance);
            var localPlayer = Player.m_localPlayer;
            var attacker = hit.GetAttacker();
            // Called for every damaged character before the attacker check, so hits with no
            // attacker are reported too.
            NecromancerGame.OnMinionHurt(__instance);
            if (attacker == null) return true;
            // The local player's hits tagged with the wither variant count as wither hits. Any
            // other hit whose attacker is a tracked minion counts as a minion hit.
            if (ReferenceEquals(attacker, localPlayer) && hit.m_variant == NecromancerGame.WitherMarker)
                NecromancerGame.OnWitherHit(localPlayer, __instance, hit);
            else if (NecromancerGame.ByChar.TryGetValue(attacker, out var minion))
                NecromancerGame.OnMinionHit(__instance, hit, minion);
            // Past the suppression check the original always runs, so the game still applies the
            // hit.
            return true;
        }

        private static void Postfix(Character __instance, Vector3? __state)
        {
            // The push force is saved only when the hit was not suppressed at Prefix time. It is
            // restored only if suppression holds after the original ran, which undoes the
            // knockback that hit added.
            if (__state.HasValue && NecromancerGame.SuppressRevenantHit(__instance)) Push(__instance) = __state.Value;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    internal static class NecromancerDeathPatch
    {
        private static void Prefix(Character __instance)
        { NecromancerGame.OnCharacterDeath(__instance); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
    internal static class NecromancerPlayerDeathPatch
    {
        private static void Prefix(Player __instance)
        { if (ReferenceEquals(__instance, Player.m_localPlayer)) NecromancerGame.OnPlayerDeath(); }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.Logout))]
    internal static class NecromancerLogoutPatch
    {
        /// <summary>
        /// In test mode only the Final Oath, pestilence and revenant effects are cleared; otherwise
        /// OnLogout does the teardown.
        /// </summary>
        private static void Prefix()
        { if (RethemePlugin.TestMode) { NecromancerGame.ClearFinalOath(); NecromancerGame.ClearPestilence(); NecromancerGame.ClearRevenantEffects(); } else NecromancerGame.OnLogout(); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Load))]
    internal static class NecromancerLoadPatch
    {
        private static void Postfix(Player __instance)
        { if (!RethemePlugin.TestMode) NecromancerGame.StashSaved(__instance); }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Save))]
    internal static class NecromancerSavePatch
    {
        private static void Prefix(Player __instance)
        {
            // No save in test mode, for any player other than the local one, or while the store is
            // locked.
            if (RethemePlugin.TestMode || !ReferenceEquals(__instance, Player.m_localPlayer) || RethemePlugin.Store.Locked) return;
            NecromancerGame.Save(__instance);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
    internal static class BoneShieldHealPatch
    {
        private static void Prefix(Character __instance, float hp)
        {
            // A missing ZNetView makes `?.IsOwner() != true` true, so the shield fills only on the
            // owning client, for a living local necromancer receiving positive healing.
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !ClassGate.IsNecromancer || hp <= 0f
                || !NecromancerGame.BoneShieldCanFill(Time.timeAsDouble)
                || __instance.GetComponent<ZNetView>()?.IsOwner() != true || __instance.IsDead()
                || __instance.GetHealth() <= 0f) return;
            NecromancerGame.FillBoneShield(__instance, hp);
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class BoneShieldAbsorbPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer) || !ClassGate.IsNecromancer
                || !NecromancerGame.Shield.Active(Time.timeAsDouble)) return;
            // The shield takes damage first, and every damage type is scaled by the fraction left
            // over: 100 damage with 30 returned by Absorb gives Modify(0.3).
            var damage = hit.GetTotalDamage();
            // This guard also keeps `left / damage` from dividing by zero.
            if (damage <= 0f) return;
            var left = NecromancerGame.Shield.Absorb(damage, Time.timeAsDouble);
            hit.m_damage.Modify(left / damage);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class LichAttackStaminaPatch
    {
        /// <summary>
        /// `___m_character` is the attack's private owner field, injected by Harmony.
        /// </summary>
        private static void Postfix(ref float __result, Character ___m_character)
        {
            if (ReferenceEquals(___m_character, Player.m_localPlayer) && ClassGate.IsNecromancer && NecromancerGame.LichActive)
                __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetDodgeStaminaUse))]
    internal static class LichDodgeStaminaPatch
    {
        private static void Postfix(ref float __result, Player __instance)
        {
            if (ReferenceEquals(__instance, Player.m_localPlayer) && ClassGate.IsNecromancer
                && NecromancerGame.LichActive) __result = 0f;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Update))]
    internal static class LichRunCostPatch
    {
        /// <summary>
        /// `_held` ensures the base costs are captured only once, at the first frame of lich form.
        /// Without it, later frames would save the zeros as the base.
        /// </summary>
        private static bool _held;
        private static float _baseRun, _baseJump;

        private static void Prefix(Player __instance)
        {
            if (!ReferenceEquals(__instance, Player.m_localPlayer)) return;
            if (ClassGate.IsNecromancer && NecromancerGame.LichActive)
            {
                // Takes the player's own costs as the values to restore when lich form ends.
                if (!_held) { _baseRun = __instance.m_runStaminaDrain; _baseJump = __instance.m_jumpStaminaUsage; _held = true; }
                __instance.m_runStaminaDrain = 0f;
                __instance.m_jumpStaminaUsage = 0f;
            }
            else if (_held)
            {
                // Restores the costs on the first frame lich form is off, then stops touching
                // them.
                __instance.m_runStaminaDrain = _baseRun;
                __instance.m_jumpStaminaUsage = _baseJump;
                _held = false;
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.AddSpiritDamage))]
    internal static class ReapingSpiritPatch
    {
        private static readonly AccessTools.FieldRef<SE_Burning, float> SpiritLeft =
            AccessTools.FieldRefAccess<SE_Burning, float>("m_spiritDamageLeft");

        private static void Prefix(Character __instance, float damage, out float __state)
        {
            // Records the spirit damage left before the call. It is 0 when the damage is not
            // positive or no spirit burn exists.
            var statusEffect = damage > 0f ? __instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectSpirit) as SE_Burning : null;
            __state = statusEffect == null ? 0f : SpiritLeft(statusEffect);
        }

        private static void Postfix(Character __instance, float damage, short variant, float __state)
        {
            if (damage <= 0f) return;
            // Notes only when the remaining spirit damage grew. The last argument tells whether a
            // burn was already running. For example, a state of 0 that rises to 12 is noted with
            // false.
            if (__instance.GetSEMan().GetStatusEffect(SEMan.s_statusEffectSpirit) is SE_Burning statusEffect
                && SpiritLeft(statusEffect) > __state)
                NecromancerGame.NoteReapingSpirit(__instance, variant, statusEffect, __state > 0f);
        }
    }

    [HarmonyPatch(typeof(SE_Burning), nameof(SE_Burning.UpdateStatusEffect))]
    internal static class ReapingSpiritTickPatch
    {
        /// <summary>
        /// The SE_Burning whose UpdateStatusEffect is currently running, or null outside any
        /// update.
        /// </summary>
        private static SE_Burning _updating;

        /// <summary>
        /// The previous value goes into `__state` and the Finalizer puts it back, so nested updates
        /// unwind in order.
        /// </summary>
        private static void Prefix(SE_Burning __instance, out SE_Burning __state)
        { __state = _updating; _updating = __instance; }

        /// <summary>
        /// Finalizers run even when the original throws, so `_updating` cannot be left pointing at
        /// a finished effect.
        /// </summary>
        private static void Finalizer(SE_Burning __state)
        { _updating = __state; }

        /// <summary>
        /// Damage applied while a burn is updating is attributed to that burn; outside an update
        /// nothing happens.
        /// </summary>
        internal static void Attribute(Character victim, HitData hit)
        { if (_updating != null) NecromancerGame.AttributeReapingTick(victim, _updating, hit); }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class ReapingDamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        { ReapingSpiritTickPatch.Attribute(__instance, hit); }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    internal static class RevenantBattleaxePatch
    {
        private static void Postfix(Humanoid __instance, VisEquipment visEq)
        {
            // The revenant's right-hand item is picked by the current level and passed as the
            // stable hash that VisEquipment takes.
            if (visEq != null && __instance != null && ReferenceEquals(__instance, NecromancerGame.RevenantChar))
                visEq.SetRightItem(NecromancerGame.RevenantWeapon(RethemePlugin.State.Level).GetStableHashCode());
        }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
    internal static class ThrallShieldPatch
    {
        private static void Postfix(Humanoid __instance, VisEquipment visEq)
        {
            if (visEq != null && __instance != null && NecromancerGame.ThrallRoleOf(__instance) == ThrallRole.SwordShield)
                visEq.SetLeftItem("ShieldWood".GetStableHashCode(), 0, 1);
        }
    }

    [HarmonyPatch(typeof(MonsterAI), nameof(MonsterAI.UpdateTarget))]
    internal static class RevenantTauntPatch
    {
        /// <summary>
        /// Taunt is applied before the order on every target update.
        /// </summary>
        private static void Prefix(MonsterAI __instance)
        { NecromancerGame.ApplyRevenantTaunt(__instance); NecromancerGame.ApplyRevenantOrder(__instance); }
    }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    internal static class RevenantBlockPatch
    {
        private static void Postfix(Humanoid __instance, bool __result)
        {
            // Only a successful block by the revenant counts toward its lineage.
            if (__result && ReferenceEquals(__instance, NecromancerGame.RevenantChar)
                && ClassGate.IsNecromancer)
            {
                var build = NecromancerGame.Build;
                if (build != null) NecromancerGame.Kit.RevenantLineage.OnBlock(build);
            }
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
    internal static class RevenantHealthDamagePatch
    {
        private static bool Prefix(Character __instance, HitData hit, out float __state)
        {
            // -1 marks that no health snapshot was taken; Postfix receives it either way.
            __state = -1f;
            if (!ClassGate.IsNecromancer || NecromancerGame.RevenantChar == null) return true;
            var attacker = hit.GetAttacker();
            // Health is snapshotted when the revenant is either the victim or the attacker.
            if (ReferenceEquals(__instance, NecromancerGame.RevenantChar)
                || ReferenceEquals(attacker, NecromancerGame.RevenantChar))
                __state = __instance.GetHealth();
            // BeforeMinionDamage returning false skips ApplyDamage.
            return NecromancerGame.BeforeMinionDamage(__instance, hit);
        }

        /// <summary>
        /// Harmony runs this postfix even when the prefix skipped the original.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit, float __state)
        { NecromancerGame.AfterMinionDamage(__instance, hit, __state); }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
    internal static class RevenantStaggerPatch
    {
        /// <summary>
        /// Staggers are suppressed on both the local call and the RPC path.
        /// </summary>
        private static bool Prefix(Character __instance)
        { return !NecromancerGame.SuppressRevenantHit(__instance); }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
    internal static class RevenantRpcStaggerPatch
    {
        private static bool Prefix(Character __instance)
        { return !NecromancerGame.SuppressRevenantHit(__instance); }
    }
}
