using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    internal static class ShockSystem
    {
        /// <summary>
        /// Hits with this m_variant value count as the mage's shock hits.
        /// </summary>
        internal const int Marker = 7702;

        /// <summary>
        /// Built from the config at type load; Reset builds a fresh one and clears the counters.
        /// </summary>
        private static ShockTracker _tracker = new ShockTracker(RethemePlugin.Config);
        internal static int Applied;
        internal static float LastBoostedStagger;
        internal static int Boosted;

        internal static void Reset()
        {
            _tracker = new ShockTracker(RethemePlugin.Config);
            Applied = 0;
            Boosted = 0;
            LastBoostedStagger = 0f;
        }

        internal static bool IsShocked(Character c)
        {
            return c != null && _tracker.IsShocked(ChillSystem.Key(c), Time.time);
        }

        internal static double Remaining(Character c)
        {
            return c == null ? 0.0 : _tracker.Remaining(ChillSystem.Key(c), Time.time);
        }

        internal static void OnHit(Character victim, HitData hit)
        {
            // Only a mage gets the stagger boost or applies shocks.
            if (!ClassGate.IsMage || victim == null) return;

            long key = ChillSystem.Key(victim);

            // Hits on a target that is already shocked stagger harder.
            if (_tracker.IsShocked(key, Time.time))
            {
                // The boost comes before the source checks, so any attacker's hit on a shocked
                // target staggers harder.
                hit.m_staggerMultiplier *=
                    ShockTracker.StaggerFactor(RethemePlugin.Config, Spells.AttunementRanks);
                LastBoostedStagger = hit.m_staggerMultiplier;
                Boosted++;
            }

            Player local = Player.m_localPlayer;
            if (local == null) return;
            Character attacker = hit.GetAttacker();
            bool petSource = PetManager.IsPet(attacker);
            bool revenantSource = petSource && PetManager.CurrentKind == PetKind.Earth;
            // Shock comes only from marked hits by the local player or a pet, or from any Earth pet
            // hit.
            if ((hit.m_variant != Marker && !revenantSource)
                || (attacker != local && !petSource)) return;
            if (hit.GetTotalDamage() <= 0 && !revenantSource) return; // staggers carry no damage

            if (_tracker.Apply(key, Time.time, ChillSystem.Eligible(victim))) Applied++;
            // Expired entries are dropped after each attempt to apply a shock.
            _tracker.Prune(Time.time);
        }
    }

    // Every hit the victim receives passes through here before it is applied;
    // only hits on shocked targets or marked hits are changed.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ShockHitPatch
    {
        private static void Prefix(Character __instance, HitData hit) =>
            ShockSystem.OnHit(__instance, hit);
    }
}
