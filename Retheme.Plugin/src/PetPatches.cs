using System.Linq;
using System.Reflection;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>Pets follow their owner, stopping and running at the configured distances.</summary>
    [HarmonyPatch(typeof(BaseAI), "Follow")]
    static class PetFollowPatch
    {
        static readonly System.Reflection.MethodInfo StopMoving = AccessTools.Method(typeof(BaseAI), "StopMoving");
        static readonly System.Reflection.MethodInfo MoveTo = AccessTools.Method(typeof(BaseAI), "MoveTo",
            new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });

        /// <summary>
        /// Runs in place of BaseAI.Follow for pets only. Any other creature gets true here, so the
        /// stock Follow runs for it.
        /// </summary>
        static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            if (!PetManager.IsPet(__instance.GetComponent<Character>())) return true;

            MageConfig cfg = RethemePlugin.Config;
            float dist = Vector3.Distance(go.transform.position, __instance.transform.position);
            // Within the stop distance the pet halts. Beyond it the pet walks, and past the run
            // distance it runs. With stop 3 and run 10, a pet 2 away stops, one 6 away walks and
            // one 12 away runs.
            if (dist < cfg.PetStopDistance)
            {
                StopMoving.Invoke(__instance, null);
            }
            else
            {
                MoveTo.Invoke(__instance, new object[] { dt, go.transform.position, 0f, dist > cfg.PetRunDistance });
            }
            // Returning false skips the stock Follow, so its own distances never apply to a pet.
            return false;
        }

    }

    /// <summary>Drive pet dealt damage from upgrade rank rather than creature level or stamina.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    [HarmonyPriority(Priority.High)]
    static class PetDamagePatch
    {
        /// <summary>
        /// High priority, so the rank damage is written before default-priority prefixes on
        /// RPC_Damage see the hit.
        /// </summary>
        private static void Prefix(Character __instance, HitData hit)
        {
            Character attacker = hit.GetAttacker();
            if (!PetManager.IsPet(attacker))
            {
                return;
            }
            // The test is an exact float match. A hit with any other backstab value is rewritten
            // below.
            if (hit.m_backstabBonus == PetManager.EchoMark)
            {
                // A marked hit passes through unchanged.
                return;
            }

            bool avatar = PetManager.IsAvatar(attacker);
            PetKind kind = PetManager.KindOf(attacker);
            float rankDmg = avatar ? PetManager.AvatarDamage(kind) : PetManager.CurrentDamage();

            // Clear every damage component the prefab carries so only the rank's damage lands.
            hit.m_damage = default;
            // Frost and Earth deal frost and blunt and get their own variant. Every other kind
            // deals fire scaled by attunement.
            switch (kind)
            {
                case PetKind.Frost:
                    hit.m_damage.m_frost = rankDmg;
                    hit.m_variant = ChillSystem.Marker;
                    break;
                case PetKind.Earth:
                    hit.m_damage.m_blunt = rankDmg;
                    hit.m_variant = ShockSystem.Marker;
                    break;
                default:
                    hit.m_damage.m_fire = rankDmg * AttunementMath.Factor(RethemePlugin.Config, Spells.AttunementRanks);
                    break;
            }

            // This is recorded before the avatar return, so avatar hits are recorded too.
            PetManager.LastPetHit = (rankDmg, kind);

            // Avatars stop here and never roll a triple hit or trigger a pack echo.
            if (avatar) return;

            bool triple = CompanionMath.TripleHit(RethemePlugin.Config,
                Spells.GreaterCompanion, PetManager.TripleRoll());
            if (triple) PetManager.TripleHits++;

            // The echo count depends on the triple result, so it must come after the roll.
            int echo = CompanionMath.EchoCount(Spells.PackEcho, triple);
            if (echo > 0) PetManager.PackEchoHit(__instance, hit, echo);
        }
    }

    /// <summary>Absorb damage the pet itself takes with its Bulwark or pack-ward shield pool.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class PetShieldPatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            if (!PetManager.IsPet(__instance)) return;
            // The shield only acts on damage the pet itself takes, and only while Bulwark or the
            // pack ward is active.
            if (PetManager.Bulwark || PetManager.PackWardActive) PetManager.AbsorbShield(hit);
        }
    }

    /// <summary>Reset summon/avatar/buff state on logout so nothing stale lingers into the next run.</summary>
    [HarmonyPatch(typeof(Game), "Logout")]
    static class PetLogoutPatch
    {
        private static void Prefix()
        {
            // In test mode the pet state is kept across logout.
            if (RethemePlugin.TestMode) return;
            PetManager.OnLogout();
        }
    }

    /// <summary>Shared bond: part of each hit on the local player is redirected to the pet.</summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    [HarmonyPriority(Priority.High)]
    static class SharedBondPatch
    {
        internal static float LastRedirected;
        internal static int Redirects;

        static void Prefix(Character __instance, HitData hit)
        {
            // Only hits on the local player are shared, and only while the bond spell is held.
            if (__instance != Player.m_localPlayer || !Spells.SharedBond) return;

            Character pet = PetManager.Current;
            float total = hit.GetTotalDamage();

            float redirect = SharedBondMath.Redirected(RethemePlugin.Config, total, true,
                pet != null && !pet.IsDead());
            // A null pet also ends here, so a redirect never targets a missing pet.
            if (redirect <= 0f || pet == null) return;

            // The player's own hit is scaled down before the pet is damaged.
            hit.m_damage.Modify(SharedBondMath.PlayerFactor(total, redirect));
            LastRedirected = redirect;
            Redirects++;

            // The redirected hit carries no attacker and no stagger, and all of its damage sits in
            // the generic m_damage component.
            HitData redirected = new HitData { m_point = pet.GetCenterPoint(), m_staggerMultiplier = 0f };
            redirected.m_damage.m_damage = redirect;
            pet.Damage(redirected);
        }
    }

    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class PetDeathPatch
    {
        /// <summary>
        /// This receives every character's death, not just pets'.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            PetManager.OnDeath(__instance);
        }
    }

    /// <summary>Dismiss the pet when the local player teleports.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
    static class PetTeleportPatch
    {
        private static void Postfix(Player __instance, bool __result)
        {
            // Only a teleport that succeeded for the local player dismisses the pet.
            if (__result && __instance == Player.m_localPlayer)
                PetManager.Dismiss();
        }
    }
}
