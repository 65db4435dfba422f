using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>Tier-30 bolt upgrade of the Mage: swift bolt, splash, siphon or rally.</summary>
    internal static class BoltUpgrades
    {
        internal const int Tier = 30;

        /// <summary>Targets hit and damage dealt by the last splash.</summary>
        internal static (int others, float damage)? LastSplash;

        /// <summary>The last siphon heal on the pet.</summary>
        internal static float? LastSiphonHeal;

        /// <summary>End of the rally window.</summary>
        internal static float RallyUntil;

        /// <summary>
        /// Destroyed projectiles compare equal to null under Unity rules; Track prunes them so the
        /// dictionary does not grow without bound.
        /// </summary>
        static readonly Dictionary<Projectile, float> Live = new();

        /// <summary>The pick in force, or "" when the active class is not the Mage.</summary>
        internal static string Pick => !ClassGate.IsMage ? "" : ClassGate.MageChoice(Tier);

        internal static bool RallyActive => Time.time < RallyUntil;

        /// <summary>Swift Bolt's launch factors; (1,1) unless picked.</summary>
        internal static (float speed, float range) LaunchFactors(MageConfig cfg)
        {
            if (Pick != "swift_bolt") return (1f, 1f);
            // Both factors are floored at 0.1, which also keeps the division below from hitting
            // zero.
            float speed = Mathf.Max(0.1f, cfg.SwiftBoltSpeedFactor);
            float range = Mathf.Max(0.1f, cfg.SwiftBoltRangeFactor);
            // The product of the two returned values equals the configured range factor. Example:
            // speed 2 and range 1.5 give (2, 0.75).
            return (speed, range / speed);
        }

        internal static float LastLaunchSpeedFactor = 1f;

        /// <summary>Remembers a launched bolt and its damage, dropping destroyed ones.</summary>
        internal static void Track(GameObject projectile, float damage)
        {
            var p = projectile != null ? projectile.GetComponent<Projectile>() : null;
            if (p == null) return;
            // Keys are copied with ToList because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (var k in Live.Keys.Where(k => k == null).ToList()) Live.Remove(k);
            Live[p] = damage;
        }

        /// <summary>Hit resolution, straight off the projectile's own collider.</summary>
        internal static void OnProjectileHit(Projectile p, Collider collider, Vector3 hitPoint)
        {
            // Untracked projectiles are ignored. Because the entry is removed below, each tracked
            // bolt resolves at most once.
            if (p == null || !Live.TryGetValue(p, out float damage)) return;
            // A hit on the caster's own collider returns before removal, so the bolt stays tracked
            // and its next hit still resolves.
            if (collider != null && collider.GetComponentInParent<Player>() == Player.m_localPlayer) return;
            // The bolt is consumed before the class check, so a bolt that lands after a class
            // change is simply dropped.
            Live.Remove(p);
            LastHitPoint = hitPoint;
            LastHitWhat = collider != null ? collider.name : "none";
            var player = Player.m_localPlayer;
            if (player == null || !ClassGate.IsMage) return;
            var primary = collider != null ? collider.GetComponentInParent<Character>() : null;
            // The radius is at least 0.5, so a bolt without area of effect still counts an enemy
            // standing near the impact point.
            bool enemy = IsEnemy(primary) || Physics.OverlapSphere(hitPoint, Mathf.Max(p.m_aoe, 0.5f)).Any(c => IsEnemy(c.GetComponentInParent<Character>()));
            var cfg = RethemePlugin.Config;
            // Zones get every tracked landing, whatever the pick and whether or not an enemy was
            // hit.
            ElementalZones.OnBoltLanded(hitPoint, damage);
            switch (Pick)
            {
                // Splash runs even when no enemy was hit; siphon and rally require an enemy.
                case "splash": Splash(player, cfg, hitPoint, primary, damage); break;
                case "siphon": if (enemy) Siphon(cfg, damage); break;
                case "rally": if (enemy) Rally(cfg); break;
            }
        }

        /// <summary>A living, untamed creature that is not a player.</summary>
        static bool IsEnemy(Character c) => c != null && !(c is Player) && !c.IsTamed() && !c.IsDead();

        /// <summary>Every creature in a sphere around the hit point, minus the primary target, takes a share of the damage.</summary>
        static void Splash(Player player, MageConfig cfg, Vector3 point, Character primary, float damage)
        {
            // Each other target takes the same share. Example: damage 40 with factor 0.5 gives 20
            // per target.
            float share = damage * cfg.SplashDamageFactor;
            var others = Physics.OverlapSphere(point, cfg.SplashRadius)
                .Select(c => c.GetComponentInParent<Character>())
                .Where(c => c != null && c != primary && !(c is Player) && !c.IsTamed() && !c.IsDead())
                .Distinct().ToList();
            foreach (var c in others)
            {
                var h = new HitData
                {
                    m_point = c.GetCenterPoint(),
                    m_dir = (c.transform.position - point).normalized,
                    m_skill = Skills.SkillType.ElementalMagic
                };
                Spells.SetElement(h, share, false);
                h.SetAttacker(player);
                c.Damage(h);
            }
            // This is recorded even when no other target was found, as (0, share).
            LastSplash = (others.Count, share);
            if (others.Count > 0) RethemePlugin.Logger.LogInfo($"[bolt] splash {share:0.#} on {others.Count} other target(s)");
        }

        /// <summary>Heals the living pet by a fraction of the bolt's damage.</summary>
        static void Siphon(MageConfig cfg, float damage)
        {
            var pet = PetManager.Current;
            if (pet == null || pet.IsDead()) return;
            float heal = damage * CompanionMath.SiphonFraction(cfg, Spells.GreaterCompanion);
            pet.Heal(heal);
            LastSiphonHeal = heal;
        }

        /// <summary>With SIPHON picked and no pet out, a bolt cast shortens the pet's recovery.</summary>
        internal static void OnBoltCast(MageConfig cfg)
        {
            // This only applies with no pet out, because it shortens recovery rather than healing.
            if (Pick != "siphon" || PetManager.Current != null) return;
            double cut = PetManager.Life.ShortenRecovery(PetManager.Now, CompanionMath.SiphonRecoverySeconds(cfg, Spells.GreaterCompanion));
            // Only a positive cut is recorded, so an earlier value survives a cast that shortened
            // nothing.
            if (cut > 0) LastRecoveryCut = cut;
        }

        /// <summary>The last recovery time taken off by <see cref="OnBoltCast"/>.</summary>
        internal static double? LastRecoveryCut;

        /// <summary>Opens or extends the rally window; the pet is re-applied only when the window starts.</summary>
        static void Rally(MageConfig cfg)
        {
            if (PetManager.Current == null) return;
            // The prior state is read before extending, so Reapply runs only when the window
            // opens, not on each extension.
            bool was = RallyActive;
            RallyUntil = Time.time + cfg.RallySeconds;
            if (!was) PetManager.Reapply();
        }

        /// <summary>The pet's rally factor while the window is open, 1.0 otherwise.</summary>
        internal static float RallyFactor => RallyActive ? 1f + RethemePlugin.Config.RallySpeedBonus : 1f;

        static bool _rallyApplied;

        /// <summary>
        /// Must be called regularly: it is the only place the pet is re-applied when the window
        /// closes, and _rallyApplied makes that happen once.
        /// </summary>
        internal static void Tick()
        {
            bool now = RallyActive;
            if (_rallyApplied && !now) PetManager.Reapply();
            _rallyApplied = now;
        }

        /// <summary>Where the last tracked bolt landed.</summary>
        internal static Vector3? LastHitPoint;

        /// <summary>Name of the collider the last tracked bolt hit.</summary>
        internal static string LastHitWhat = "";

        internal static void ResetForTests()
        {
            Live.Clear();
            LastHitPoint = null;
            LastHitWhat = "";
            LastSplash = null;
            LastSiphonHeal = null;
            RallyUntil = 0f;
            LastLaunchSpeedFactor = 1f;
        }
    }

    /// <summary>Every projectile hit goes through the bolt upgrades.</summary>
    [HarmonyPatch(typeof(Projectile), "OnHit")]
    internal static class BoltProjectileHitPatch
    {
        static void Prefix(Projectile __instance, Collider collider, Vector3 hitPoint)
        {
            BoltUpgrades.OnProjectileHit(__instance, collider, hitPoint);
        }
    }

    /// <summary>Hits build chill and may freeze the target.</summary>
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    internal static class ChillHitPatch
    {
        static void Prefix(Character __instance, HitData hit)
        {
            ChillSystem.OnHit(__instance, hit);
        }
    }

    /// <summary>Frozen monsters skip their AI update and hold still.</summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    internal static class FreezeMonsterAiPatch
    {
        static bool Prefix(MonsterAI __instance, ref bool __result)
        {
            var c = __instance.GetComponent<Character>();
            if (!ChillSystem.IsFrozen(c)) return true;
            ChillSystem.Hold(c);
            __result = false;
            return false;
        }
    }

    /// <summary>Animals have their own AI update; without this a frozen animal keeps wandering.</summary>
    [HarmonyPatch(typeof(AnimalAI), "UpdateAI")]
    internal static class FreezeAnimalAiPatch
    {
        static bool Prefix(AnimalAI __instance, ref bool __result)
        {
            var c = __instance.GetComponent<Character>();
            if (!ChillSystem.IsFrozen(c)) return true;
            ChillSystem.Hold(c);
            __result = false;
            return false;
        }
    }
}
