using System.Collections.Generic;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>
    /// The class and mastery half of a kill: grants XP for kills by the local player
    /// or their companions.
    /// </summary>
    internal static class KillCredit
    {
        private static readonly AccessTools.FieldRef<Character, HitData> LastHit =
            AccessTools.FieldRefAccess<Character, HitData>("m_lastHit");

        /// <summary>
        /// Victims already credited, so a second OnDeath for the same ZDOID grants nothing.
        /// </summary>
        private static readonly HashSet<ZDOID> Awarded = new();

        /// <summary>Latest credited hit per victim: whether a pet landed it, and when.</summary>
        private static readonly Dictionary<ZDOID, (bool pet, float at)> LastCredited = new();
        internal const float DotCreditWindow = 30f;

        /// <summary>Whether the last award came from a pet, and the XP granted.</summary>
        internal static (bool pet, int xp)? LastAward;

        /// <summary>
        /// Records per victim whether the local player or one of their pets landed the
        /// latest hit, and when, so OnDeath can credit a kill whose last hit carries no attacker.
        /// </summary>
        internal static void NoteHit(Character victim, HitData hit)
        {
            var local = Player.m_localPlayer;
            var attacker = hit.GetAttacker();
            // Hits on players are never recorded.
            if (local == null || attacker == null || victim is Player) return;
            bool self = attacker == local;
            bool pet = !self && IsMyPet(attacker, local);
            if (!self && !pet) return;
            if (LastCredited.Count > 512) LastCredited.Clear(); // safety net for a creature that never dies
            LastCredited[victim.GetZDOID()] = (pet, Time.time);
        }

        /// <summary>
        /// Max health times the multiplier, at least 1 and truncated: 200 health at 0.5 gives 100,
        /// 1 health at 0.5 gives 1.
        /// </summary>
        internal static int XpFor(Character victim) =>
            (int)System.Math.Max(1f, victim.GetMaxHealth() * RethemePlugin.Config.KillXpMultiplier);

        internal static void OnDeath(Character victim)
        {
            var local = Player.m_localPlayer;
            if (local == null || victim is Player || victim.IsTamed()) return;
            if (!Awarded.Add(victim.GetZDOID())) return;

            // After a clear the current victim is re-added, so a repeat death for it is still
            // blocked.
            if (Awarded.Count > 512) // safety net
            {
                Awarded.Clear();
                Awarded.Add(victim.GetZDOID());
            }

            // Damage-over-time ticks may carry no attacker; fall back to the last credited hit.
            var attacker = LastHit(victim)?.GetAttacker();
            bool own, pet;
            if (attacker == null)
            {
                // A credited hit older than 30 s earns nothing: a hit at 10 s does not count for a
                // death at 41 s.
                if (!LastCredited.TryGetValue(victim.GetZDOID(), out var credited) || Time.time - credited.at > DotCreditWindow)
                { Skip(victim, "no attacker on last hit and no recent credited hit"); return; }
                own = !credited.pet;
                pet = credited.pet;
            }
            else
            {
                own = attacker == local;
                pet = IsMyPet(attacker, local);
            }
            if (!own && !pet)
            {
                Skip(victim, $"attacker {attacker?.m_name} tamed={attacker?.IsTamed()} follow='{(attacker == null ? "" : OwnerName(attacker))}'");
                return;
            }

            // The level is read before the grant so MageFeedback can compare it with the level
            // after.
            int level = RethemePlugin.State.Level;
            XpRouting g = RethemePlugin.State.GrantKillXp(XpFor(victim)).Routing;
            MageFeedback.OnGrant(g, level);
            LastAward = (pet, XpFor(victim));
            // Needs the attacker itself, so a kill credited through the attacker-less fallback
            // never counts as a minion kill.
            if (pet && attacker != null && NecromancerGame.IsMinion(attacker))
                NecromancerGame.OnMinionKill();
            if (own)
            {
                BerserkerGame.OnKill(local);
                RogueGame.OnKill(local);
            }
            if (own || pet) RangerGame.OnKill(local, victim);
            RethemePlugin.Logger.LogInfo(
                $"[xp] {victim.m_name} by {(pet ? "pet" : "player")}: class+{g.ToClass} mastery+{g.ToMastery} " +
                $"discarded {g.Discarded}; level {RethemePlugin.State.Level}");
        }

        private static void Skip(Character victim, string why) =>
            RethemePlugin.Logger.LogInfo($"[xp] no credit for {victim.m_name}: {why}");

        private static bool IsMyPet(Character attacker, Player local) => PetManager.IsPet(attacker) || NecromancerGame.IsMinion(attacker) || WolfManager.IsWolf(attacker);

        private static string OwnerName(Character tamed) =>
            tamed.GetComponent<ZNetView>()?.GetZDO()?.GetString(ZDOVars.s_follow, "") ?? "";
    }

    /// <summary>Notes every incoming hit so a kill can still be credited when its last hit carries no attacker.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class CharacterRpcDamagePatch
    {
        /// <summary>
        /// A prefix, so the hit is noted before it is applied and the credit exists even when this
        /// hit kills.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit) => KillCredit.NoteHit(__instance, hit);
    }

    /// <summary>Awards kill XP when a character dies.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class CharacterOnDeathPatch
    {
        /// <summary>
        /// A prefix, so the award runs before the game's own death handling.
        /// </summary>
        private static void Prefix(Character __instance) => KillCredit.OnDeath(__instance);
    }

    /// <summary>Kill your companion on the spot, to test the fallen chip and respawn countdown.</summary>
    internal sealed class KillPetCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "retheme_killpet";
        public override string Help => "Kill your companion to test the fallen chip and respawn countdown.";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var pet = PetManager.Current;
            if (pet == null) return;
            var hit = new HitData();
            hit.m_damage.m_damage = 100000f;
            hit.m_point = pet.GetCenterPoint();
            pet.Damage(hit);
        }

        internal static void Register() => Jotunn.Managers.CommandManager.Instance.AddConsoleCommand(new KillPetCommand());
    }
}
