using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

// The ranged kit — the Ranger claims the bow.

[HarmonyPatch(typeof(Player), nameof(Player.SetMaxEitr))]
internal static class RangerMaxEitrPatch
{
    // Adds the progression's Eitr to the value the engine is handed for the Ranger's maximum.
    private static void Prefix(Player __instance, ref float eitr)
    {
        // Only the Ranger's maximum changes. Every other player's value passes through unchanged.
        if (!RangerGame.Owns(__instance)) return;

        // The bonus is added before the engine applies the value, so it becomes part of the
        // maximum.
        eitr += RangerGame.Math.MaxEitr(RethemePlugin.State.Level);
    }
}

/// <summary>
/// High priority puts this prefix ahead of default-priority prefixes on Damage, so they see the
/// adjusted hit.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
[HarmonyPriority(Priority.High)]
internal static class RangerDamagePatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (!ClassGate.IsRanger) return;

        Character attacker = hit.GetAttacker();
        if (attacker == null) return;

        // Wolf bites are routed before the local-player check because the wolf is never the local
        // player.
        if (WolfManager.IsWolf(attacker))
        {
            WolfManager.OnBite(__instance, hit);
            return;
        }

        if (attacker != Player.m_localPlayer) return;

        // Current is non-null only while a recorded projectile's OnHit is running. Melee and
        // unrecorded projectiles fall through here untouched.
        var shot = RangerProjectileHitPatch.Current;
        if (shot == null) return;

        // A null draw marks a quick shot registered through TrackQuickShot. A value marks a drawn
        // bow shot.
        if (shot.Draw is { } draw)
            RangerGame.OnArrowHit(__instance, hit, draw);
        else
            RangerGame.OnQuickShotHit(__instance, hit);
    }
}

[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class WolfIncomingPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        // Every character's damage passes through here, but only wolves are handed on.
        if (WolfManager.IsWolf(__instance)) WolfManager.OnWolfHurt(hit, __instance);
    }
}

// How far the local Ranger's projectile weapon has been drawn, held while the burst fires.
[HarmonyPatch(typeof(Attack), "FireProjectileBurst")]
internal static class RangerDrawPatch
{
    /// <summary>
    /// Null whenever the firing burst is not the local Ranger's.
    /// </summary>
    internal static float? Draw;

    /// <summary>
    /// Prepare skips this patch when the method is absent, so patching does not fail.
    /// </summary>
    private static bool Prepare() => AccessTools.Method(typeof(Attack), "FireProjectileBurst") != null;

    private static void Prefix(Character ___m_character, float ___m_attackDrawPercentage, out float? __state)
    {
        // The outer value is saved so nested bursts restore it. The Finalizer restores it even if
        // the original throws.
        __state = Draw;
        // The draw is clamped into 0..1. For example, 1.3 becomes 1.
        Draw = ___m_character == Player.m_localPlayer && ClassGate.IsRanger
            ? Mathf.Clamp01(___m_attackDrawPercentage) : null;
    }

    private static void Finalizer(float? __state) => Draw = __state;
}

// Marks a projectile the moment it is set up: a projectile keeps whichever shot (or none at all)
// it was fired with, whatever is drawn meanwhile.
[HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
internal static class RangerProjectileSetupPatch
{
    // One shot, remembered per projectile — read at OnHit to know whether the shot was drawn,
    // and how far.
    internal sealed class Shot
    {
        internal readonly float? Draw;

        internal Shot(float? draw) => Draw = draw;
    }

    /// <summary>
    /// Entries do not keep a projectile alive. A record goes away with its projectile.
    /// </summary>
    private static readonly ConditionalWeakTable<Projectile, Shot> Shots = new();

    internal static Shot ShotOf(Projectile projectile) => Shots.TryGetValue(projectile, out var shot) ? shot : null;

    /// <summary>
    /// Add throws on a key that already exists. Setup also removes any record, so a quick shot must
    /// be tracked after Setup.
    /// </summary>
    internal static void TrackQuickShot(Projectile projectile) => Shots.Add(projectile, new Shot(null));

    private static void Postfix(Projectile __instance, Character owner, HitData hitData)
    {
        // The old record is removed first because Add throws on a duplicate key, and a reused
        // projectile must not keep an earlier shot.
        Shots.Remove(__instance);
        if (owner == Player.m_localPlayer && hitData?.m_skill == Skills.SkillType.Bows && RangerDrawPatch.Draw is { } draw)
            Shots.Add(__instance, new Shot(draw));
    }
}

// Exposes the shot of the projectile being resolved to the damage patch, and flashes the
// quick-shot effect on a hit.
[HarmonyPatch(typeof(Projectile), "OnHit")]
internal static class RangerProjectileHitPatch
{
    internal static RangerProjectileSetupPatch.Shot Current;

    private static void Prefix(Projectile __instance, out RangerProjectileSetupPatch.Shot __state)
    {
        // OnHit may nest, so the previous record is restored afterwards.
        __state = Current;
        // Null when the projectile was never recorded.
        Current = RangerProjectileSetupPatch.ShotOf(__instance);
    }

    private static void Postfix(Projectile __instance, Vector3 hitPoint, Vector3 normal, bool ___m_didHit)
    {
        if (___m_didHit) __instance.GetComponent<QuickShotEffects>()?.Flash(hitPoint, normal);
    }

    private static void Finalizer(RangerProjectileSetupPatch.Shot __state) => Current = __state;
}

// Scales the bow's draw stamina drain for the Ranger for the duration of the original call,
// then restores it.
[HarmonyPatch]
internal static class RangerDrawStaminaPatch
{
    /// <summary>
    /// The first declaring type that has the method wins.
    /// </summary>
    private static MethodBase Find()
        => AccessTools.Method(typeof(Humanoid), "UpdateAttackBowDraw")
        ?? AccessTools.Method(typeof(Player), "UpdateAttackBowDraw")
        ?? AccessTools.Method(typeof(Attack), "UpdateAttackBowDraw");

    private static bool Prepare() => Find() != null;

    private static MethodBase TargetMethod() => Find();

    // An Attack instance is used as is; for the local player, the bow among the arguments supplies it.
    private static Attack AttackOf(object instance, object[] args)
    {
        if (instance is Attack attack) return attack;
        if (instance is not Player player || player != Player.m_localPlayer) return null;

        // The first item argument is taken as the drawn weapon. Only bows yield an attack.
        var drawn = args.OfType<ItemDrop.ItemData>().FirstOrDefault();
        return drawn is { m_shared.m_skillType: Skills.SkillType.Bows } ? drawn.m_shared.m_attack : null;
    }

    private static void Prefix(object __instance, object[] __args, out float __state)
    {
        var attack = AttackOf(__instance, __args);
        // The original drain is kept for the Finalizer, or 0 when there is no attack.
        __state = attack?.m_drawStaminaDrain ?? 0f;
        if (attack != null && ClassGate.IsRanger)
            attack.m_drawStaminaDrain = __state * RangerGame.DrawStaminaFactor();
    }

    /// <summary>
    /// The attack is looked up again from the same arguments. The Finalizer restores the drain even
    /// when the original throws.
    /// </summary>
    private static void Finalizer(object __instance, object[] __args, float __state)
    {
        var attack = AttackOf(__instance, __args);
        if (attack != null) attack.m_drawStaminaDrain = __state;
    }
}

// Reports the stamina a dodge used: the stamina is read around the call.
[HarmonyPatch(typeof(Player), "UpdateDodge")]
internal static class RangerDodgePatch
{
    private static bool Prepare()
        => AccessTools.Method(typeof(Player), "UpdateDodge") != null;

    private static readonly AccessTools.FieldRef<Player, float> Stamina = AccessTools.FieldRefAccess<Player, float>("m_stamina");

    private static void Prefix(Player __instance, out float __state)
        => __state = Stamina(__instance);

    private static void Postfix(Player __instance, float __state)
    {
        // Stamina before minus stamina after. For example, 100 and 85 give 15. The result is zero
        // or negative if stamina did not fall during the call.
        if (RangerGame.Owns(__instance)) RangerGame.OnDodge(__instance, __state - Stamina(__instance));
    }
}
