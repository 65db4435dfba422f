/*
 * Wires the Warrior class into the game through Harmony prefixes and static state shared between
 * them. UltimateImmunity keeps a game-time deadline for Shield-Wall; while it runs, hits on the
 * local player are cleared and staggers refused. WarriorGame reads the build from plugin state,
 * hands rule maths to the Kit and applies the results: it widens parry timing, refunds stamina,
 * multiplies melee damage, forces monsters onto the caster and buffs tamed allies. The
 * DoMeleeAttack patch sets InMelee, which the Damage patch reads. Tick prunes expired entries and
 * detects leaving the class.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

// Shield-Wall immunity: while it is up, hits on the local player are cleared
// before they are applied and staggers are refused.
internal static class UltimateImmunity
{
    /// <summary>
    /// Until is an absolute Time.timeAsDouble deadline, and End sets it to 0, so Active is false
    /// until the next Grant.
    /// </summary>
    internal static double Until;
    internal static int Blocked;

    internal static bool Active => Time.timeAsDouble < Until;

    /// <summary>
    /// Grant replaces the deadline rather than extending it: a grant of 8s at t=10 sets Until to 18
    /// even if an earlier window ran longer.
    /// </summary>
    internal static void Grant(double seconds) => Until = Time.timeAsDouble + seconds;

    internal static void End() => Until = 0d;

    /// <summary>
    /// Only hits with positive damage count as blocked and play effects. The hit is cleared in
    /// every case, so zero-damage hits still lose push and stagger.
    /// </summary>
    internal static void Nullify(HitData hit)
    {
        if (hit.GetTotalDamage() > 0f)
        {
            Blocked++;
            var p = Player.m_localPlayer;
            if (p != null)
            {
                Spells.PlayNamed("vfx_clubhit", p.transform.position + Vector3.up, 0.7f);
                Spells.PlayNamed("sfx_club_hit", p.transform.position, 1f);
            }
        }
        ClearHit(hit);
    }

    internal static void ClearHit(HitData hit)
    {
        hit.m_damage = default;
        hit.m_pushForce = 0f;
        hit.m_staggerMultiplier = 0f;
    }
}

// The hit is cleared before it is applied. Berserker is exempt everywhere.
[HarmonyPatch(typeof(Character), "ApplyDamage")]
internal static class UltimateImmunityPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        // The prefix returns void, so ApplyDamage still runs, but on the cleared hit.
        if (UltimateImmunity.Active && __instance == Player.m_localPlayer && !ClassGate.IsBerserker)
            UltimateImmunity.Nullify(hit);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Stagger))]
internal static class UltimateImmunityStaggerPatch
{
    /// <summary>
    /// Returning false skips Stagger. That happens only while immunity is active, on the local
    /// player, for a non-Berserker.
    /// </summary>
    private static bool Prefix(Character __instance) =>
        !UltimateImmunity.Active || __instance != Player.m_localPlayer || ClassGate.IsBerserker;
}

[HarmonyPatch(typeof(Character), "RPC_Stagger")]
internal static class UltimateImmunityRpcStaggerPatch
{
    /// <summary>
    /// The RPC entry point uses the same condition, so staggers reaching the player through it are
    /// refused too.
    /// </summary>
    private static bool Prefix(Character __instance) =>
        !UltimateImmunity.Active || __instance != Player.m_localPlayer || ClassGate.IsBerserker;
}

internal static class WarriorGame
{
    internal static readonly WarriorConfig Config = new();

    /// <summary>
    /// The Kit holds Openings, Braced and Counterstance state. OnLeft and OnDeath reset it.
    /// </summary>
    internal static WarriorKit Kit = new(Config, null);

    internal static WeaponClass MeleeWeapon = WeaponClass.None;

    /// <summary>
    /// The fixed owner id under which the local warrior is passed to every Kit call.
    /// </summary>
    internal const long Owner = 1L;

    /// <summary>
    /// Set by WarriorMeleeScopePatch for the local warrior's melee swing and cleared by its
    /// finalizer. WarriorHitPatch applies payoffs only while it is true.
    /// </summary>
    internal static bool InMelee;
    internal static bool InBlock;
    internal static bool BlockWasParry;
    /// <summary>
    /// True only while CastManeuver spends its own stamina cost. The finally block resets it even
    /// if UseStamina throws.
    /// </summary>
    internal static bool Suppress;
    internal static ManeuverResult? LastManeuver;
    internal static HitOutcome? LastHit;
    internal static BlockOutcome? LastBlock;
    internal static int LastForced;
    internal static bool LastImmovable;
    private static bool _wasActive;
    private static double _warlordUntil;
    internal static int ShieldWallCasts;
    internal static int WarlordCasts;
    internal static int LastAlliesBuffed;

    /// <summary>
    /// A snapshot from BeginBlock that EndBlock uses to restore the timer and measure absorbed
    /// damage and stamina spent. Active false means BeginBlock bailed out.
    /// </summary>
    internal struct BlockState
    {
        public bool Active;
        public bool PredictedParry;
        public float OrigTimer;
        public float StaminaBefore;
        public float BlockableBefore;
    }

    // Monsters forced onto the caster, with the time their forcing ends.
    private static readonly Dictionary<MonsterAI, double> Forced = new();
    /// <summary>
    /// Harmony field refs return a ref, so BlockTimer(h) = x writes the engine's private field
    /// directly.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, float> BlockTimer =
        AccessTools.FieldRefAccess<Humanoid, float>("m_blockTimer");
    /// <summary>
    /// If the method lookup finds nothing, this is null; call sites use ?.Invoke.
    /// </summary>
    private static readonly MethodInfo GetBlocker =
        AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
    private static readonly AccessTools.FieldRef<MonsterAI, Character> AiTarget =
        AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    private static readonly MethodInfo SetAlerted =
        AccessTools.Method(typeof(BaseAI), "SetAlerted");
    /// <summary>
    /// Maps tamed allies buffed by Warlord to the game time when the buff ends.
    /// </summary>
    private static readonly Dictionary<Character, double> AllyBuffs = new();
    /// <summary>
    /// Stable hashes name the status effects shown for each ultimate. They are used both to update
    /// and to remove them.
    /// </summary>
    private static readonly int ShieldWallSeHash = "RethemeShield-Wall".GetStableHashCode();
    private static readonly int WarlordSeHash = "RethemeWarlord".GetStableHashCode();

    internal static double Now => Time.timeAsDouble;
    /// <summary>
    /// Null whenever plugin state is null; most entry points return early in that case.
    /// </summary>
    internal static WarriorBuild? Build =>
        RethemePlugin.State is { } st ? WarriorBuild.From(st) : null;

    internal static bool Owns(Player? p) => p != null && p == Player.m_localPlayer && ClassGate.IsWarrior;

    // Attacker key: the Character's instance id.
    internal static long TargetId(Character c) => c.GetInstanceID();

    internal static WeaponClass CurrentWeaponClass(Player p) =>
        BerserkerGame.Classify(p.GetCurrentWeapon());

    internal static bool HasShield(Player p) =>
        p.GetInventory().GetAllItems().Any(
            i => i.m_equipped && i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield);

    /// <summary>
    /// _wasActive detects edges, so OnLeft runs once when the warrior stops being active, whether
    /// by death, class change or a null player.
    /// </summary>
    internal static void Tick(Player? player)
    {
        bool active = player != null && !player.IsDead() && ClassGate.IsWarrior;
        if (active && !_wasActive) _wasActive = true;
        else if (!active && _wasActive) { _wasActive = false; OnLeft(); }
        if (!active) return;

        double now = Now;
        // Unity's == null is true for destroyed objects, so monsters that no longer exist are
        // dropped. ToList lets the loop remove entries while iterating.
        foreach (var stale in Forced.Where(kv => kv.Key == null || now > kv.Value).Select(kv => kv.Key).ToList())
            Forced.Remove(stale);
        TickUltimates(player!);
    }

    internal static void OnLeft()
    {
        Kit.Reset();
        Forced.Clear();
        EndUltimateEffects();
        InMelee = false; InBlock = false; Suppress = false;
        RethemePlugin.Logger.LogInfo("[warrior] left class: Openings, Braced, Counterstance and forced targets cleared");
    }

    internal static void OnDeath()
    {
        if (!ClassGate.IsWarrior) return;
        Kit.Reset();
        Forced.Clear();
        EndUltimateEffects();
    }

    /// <summary>
    /// The deadline is checked here as well, so an expired entry that Tick has not pruned yet reads
    /// as not forced.
    /// </summary>
    internal static bool IsForced(MonsterAI ai) => Forced.TryGetValue(ai, out double until) && Now <= until;

    // ---- Block mastery -------------------------------------------------------

    internal static BlockState BeginBlock(Humanoid h, HitData hit)
    {
        // A default state has Active false, which makes EndBlock do nothing beyond clearing
        // InBlock.
        var s = new BlockState();
        if (h is not Player p || !Owns(p)) return s;
        var b = Build;
        if (b is null) return s;

        s.Active = true;
        s.OrigTimer = BlockTimer(h);
        s.StaminaBefore = p.GetStamina();
        s.BlockableBefore = hit.GetTotalBlockableDamage();

        // Shield timing widens the parry window around the engine's own timer.
        double bonus = Kit.Maths.WindowBonus(b);
        float timer = s.OrigTimer;
        if (s.OrigTimer >= 0f && bonus > 0d)
        {
            // Dividing shrinks the elapsed timer and lets late blocks still qualify. For example,
            // 0.3 with bonus 0.5 gives 0.2, which passes the 0.25 parry test. Negative timers are
            // left unchanged.
            timer = (float)(s.OrigTimer / (1d + bonus));
            BlockTimer(h) = timer;
        }

        // The parry is PREDICTED here from the same stock condition the engine uses.
        var blocker = GetBlocker?.Invoke(h, null) as ItemDrop.ItemData;
        s.PredictedParry = blocker != null && blocker.m_shared.m_timedBlockBonus > 1f
                           && s.OrigTimer != -1f && timer < 0.25f
                           && Vector3.Dot(hit.m_dir, h.transform.forward) <= 0f;
        InBlock = true;
        BlockWasParry = s.PredictedParry;
        return s;
    }

    internal static void EndBlock(Humanoid h, HitData hit, Character? attacker, bool blocked, BlockState s)
    {
        InBlock = false;
        if (!s.Active) return;
        // Restored on every path that got past Active, so the widened window affects only this
        // hit.
        BlockTimer(h) = s.OrigTimer;
        if (!blocked || attacker == null || h is not Player p) return;
        var b = Build;
        if (b is null) return;

        // Both values are drops across the block, clamped at 0. Blockable damage falling from 40
        // to 10 gives absorbed 30.
        float absorbed = Mathf.Max(0f, s.BlockableBefore - hit.GetTotalBlockableDamage());
        float cost = Mathf.Max(0f, s.StaminaBefore - p.GetStamina());
        // A predicted parry counts only if the player still has stamina after paying for the
        // block.
        ResolveBlock(p, b, attacker, s.PredictedParry && p.HaveStamina(0f), absorbed, cost);
    }

    internal static BlockOutcome ResolveBlock(Player p, WarriorBuild b, Character attacker,
        bool parry, float absorbed, float cost)
    {
        double now = Now;
        long atk = TargetId(attacker);
        var outcome = parry
            ? Kit.OnParry(b, Owner, atk, cost, now)
            : Kit.OnGuardedBlock(b, Owner, atk, absorbed, cost, now);
        LastBlock = outcome;
        // The Kit decides the refund; it is added here because the Kit does not touch the player.
        if (outcome.Refund > 0f) p.AddStamina(outcome.Refund);
        if (outcome.OpeningApplied)
            RethemePlugin.Logger.LogInfo(
                $"[warrior] {(parry ? "parry" : "guarded block")}: Opening on {attacker.m_name} until +{outcome.OpeningUntil - now:0.0}s, refund {outcome.Refund:0.#}, riposte {outcome.RiposteArmed}");
        return outcome;
    }

    internal static float ModifyBlockCost(Player p, float cost)
    {
        var b = Build;
        // Zero or negative costs pass through unchanged.
        if (b is null || cost <= 0f) return cost;
        double now = Now;
        cost *= Kit.BlockCostMultiplier(b, CurrentWeaponClass(p), HasShield(p), now);
        // Immovable: hold at 0 stamina instead of breaking.
        if (!BlockWasParry && Kit.TryImmovable(b, now, p.GetStamina(), cost))
        {
            // The cost becomes the current stamina minus 0.05, so the guard holds: 12 stamina
            // against a cost of 20 becomes 11.95. Stamina below 0.05 gives a cost of 0.
            cost = Mathf.Max(0f, p.GetStamina() - 0.05f);
            LastImmovable = true;
            RethemePlugin.Logger.LogInfo("[warrior] Immovable: guard held at 0 stamina");
        }
        return cost;
    }

    // ---- Counterstance -------------------------------------------------------

    // Called for hits arriving on the local warrior. When the Kit consumes a
    // Counterstance charge, the hit's damage is zeroed, the block resolves as a
    // parry and an attacker that staggers when blocked is staggered.
    internal static bool TryCounterstance(Player p, Character attacker, HitData hit)
    {
        var b = Build;
        if (b is null || attacker == null || attacker == p) return false;
        double now = Now;
        // The Kit is told whether the hit is melee and whether it is unblockable. On false, the
        // hit passes on untouched.
        if (!Kit.TryConsumeCounterstance(now, !hit.m_ranged, !hit.m_blockable)) return false;

        // Modify scales every damage type by the factor, so 0 removes all damage.
        hit.m_damage.Modify(0f);
        ResolveBlock(p, b, attacker, true, 0f, 0f);
        // The attacker is staggered away from the player, opposite to the hit direction. Bosses
        // never are.
        if (attacker.m_staggerWhenBlocked && !attacker.IsBoss())
            attacker.Stagger(-hit.m_dir);
        p.m_perfectBlockEffect.Create(hit.m_point, Quaternion.identity, null, 1f, -1, p.GetZDOID());
        RethemePlugin.Logger.LogInfo($"[warrior] Counterstance parried {attacker.m_name}");
        return true;
    }

    // ---- Opening payoff (the player's next melee hit on an opened target) ---

    internal static HitOutcome? OnMeleeHit(Player p, Character victim, HitData hit)
    {
        var b = Build;
        // Players, tamed, dead and null victims get no Opening payoff. Returning null leaves the
        // hit unchanged.
        if (b is null || victim == null || victim is Player || victim.IsTamed() || victim.IsDead()) return null;
        double now = Now;
        var outcome = Kit.OnMeleeHit(b, MeleeWeapon, Owner, TargetId(victim), now,
            victim.IsBoss(), victim.IsStaggering(), 2f);
        LastHit = outcome;

        // Applied in a Damage prefix, so the engine processes the scaled hit.
        hit.m_damage.Modify(outcome.DamageMultiplier);
        if (outcome.Refund > 0f) p.AddStamina(outcome.Refund);
        if (outcome.Stagger) victim.Stagger(hit.m_dir);
        return outcome;
    }

    // ---- Maneuvers -----------------------------------------------------------

    // ---- Stamina costs -------------------------------------------------------

    internal static float AttackStaminaMultiplier(WeaponClass w)
    {
        var b = Build;
        // Without a build, attacks cost their normal stamina.
        return b is null ? 1f : Kit.Maths.AttackCostMultiplier(b, w);
    }

    // Living monsters within the shout radius, nearest first. Bosses are excluded.
    private static List<MonsterAI> ShoutCandidates(Vector3 point, float radius = -1f) =>
        Physics.OverlapSphere(point, radius > 0 ? radius : Config.ShoutRadius)
            .Select(c => c.GetComponentInParent<MonsterAI>())
            .Where(a =>
            {
                if (a == null) return false;
                var ch = a.GetComponent<Character>();
                return ch != null && ch is not Player && !ch.IsTamed() && !ch.IsDead() && !ch.IsBoss();
            })
            .Distinct()
            .OrderBy(a => (a.transform.position - point).sqrMagnitude)
            .ToList();

    internal static void CastManeuver(Player player, Vector3? at = null)
    {
        var b = Build;
        if (b is null || player.IsDead() || player.InCutscene()) return;

        Vector3 point = at ?? player.transform.position;
        // Only challenging_shout gathers targets; other maneuvers pass a count of 0 to the Kit.
        var cands = b.Active10 == "challenging_shout" ? ShoutCandidates(point) : new List<MonsterAI>();
        var r = Kit.TryActive10(b, Now, player.GetStamina(), cands.Count);
        LastManeuver = r;
        // For example, "challenging_shout" is shown as "challenging shout".
        string label = (r.Ability.Length > 0 ? r.Ability : "maneuver").Replace('_', ' ');

        if (!r.Ok)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                $"{label}: {(Reasons.TryGetValue(r.Reason, out string m) ? m : r.Reason.ToString())}");
            return;
        }

        Suppress = true;
        try { player.UseStamina(r.StaminaCost); } finally { Suppress = false; }
        // Force takes the first ForcedTargets candidates, which are the nearest.
        LastForced = Force(player, cands, r.ForcedTargets, r.ForcedSeconds);
        RethemePlugin.Logger.LogInfo($"[warrior] {label}: stamina {r.StaminaCost:0.#}, forced {LastForced} of {cands.Count} candidate(s) for {r.ForcedSeconds:0.#}s");
    }

    // The monster is pointed at the caster and alerted through the engine, then
    // marked until the window ends. Bosses and tamed creatures are refused by the
    // candidate predicate above.
    private static int Force(Player player, List<MonsterAI> cands, int count, double seconds)
    {
        int done = 0;
        foreach (var ai in cands.Take(count))
        {
            // The private target field is written directly, and the deadline overwrites any
            // earlier one for that monster.
            AiTarget(ai) = player;
            SetAlerted?.Invoke(ai, new object[] { true });
            Forced[ai] = Now + seconds;
            done++;
        }
        return done;
    }

    private static readonly Dictionary<Failure, string> Reasons = new()
    {
        [Failure.OnCooldown] = "on cooldown", [Failure.NotEnoughStamina] = "not enough stamina",
        [Failure.AbilityLocked] = "choose your level 10 Maneuver in the spellbook",
    };

    // ---- Warrior ultimates --------------------------------------------------

    internal static bool WarlordActive => Now < _warlordUntil;
    internal static bool ShieldWallActive => UltimateImmunity.Active;
    internal static bool AllyBuffed(Character c) => c != null && AllyBuffs.TryGetValue(c, out double u) && Now < u;

    private static void TickUltimates(Player player)
    {
        double now = Now;
        foreach (var stale in AllyBuffs.Where(kv => kv.Key == null || now > kv.Value)
            .Select(kv => kv.Key).ToList()) AllyBuffs.Remove(stale);
        // Status icons are refreshed on every tick with the seconds remaining. These go negative
        // once an ultimate has ended.
        BerserkerGame.UpdateUltStatus(player, ShieldWallSeHash, "Shield-Wall",
            "Unbroken: you take no damage and no knockback, and every monster nearby is on you.",
            UltimateImmunity.Active, (float)(UltimateImmunity.Until - now), false);
        BerserkerGame.UpdateUltStatus(player, WarlordSeHash, "Warlord",
            "Battle shout: you and your companions deal more damage, and your blocks cost less stamina.",
            WarlordActive, (float)(_warlordUntil - now), false);
    }

    internal static void EndUltimateEffects()
    {
        UltimateImmunity.End();
        _warlordUntil = 0;
        AllyBuffs.Clear();
        // Removal is skipped when there is no local player.
        var se = Player.m_localPlayer?.GetSEMan();
        se?.RemoveStatusEffect(ShieldWallSeHash, false);
        se?.RemoveStatusEffect(WarlordSeHash, false);
    }

    internal static void CastUltimate(Player player)
    {
        if (Build is null || player.IsDead() || player.InCutscene()) return;
        // Build is non-null only when State is non-null, so the null-forgiving access rests on the
        // check above.
        if (!RethemePlugin.State!.IsUltimateAvailable || !RethemePlugin.State.HasUltimatePick) return;
        // The ultimate cooldown uses wall-clock UTC, while effect windows use game time.
        var r = RethemePlugin.State.TryWarriorUltimate(Config, DateTimeOffset.UtcNow);
        if (!r.Ok)
        {
            player.Message(MessageHud.MessageType.TopLeft,
                r.Reason == Failure.UltimateOnCooldown
                    ? $"Ultimate: on cooldown ({RethemePlugin.State.UltimateCooldownSecondsRemaining(DateTimeOffset.UtcNow)}s)"
                    : $"Ultimate: {r.Reason}");
            return;
        }
        // Any ability other than shield_wall casts Warlord.
        if (r.Ability == "shield_wall") CastShieldWall(player);
        else CastWarlord(player);
    }

    // ---- Execute -----------------------------------------------------------

    private static void CastShieldWall(Player player)
    {
        ShieldWallCasts++;
        // Immunity is granted before monsters are forced, so they turn onto a player who is
        // already protected.
        UltimateImmunity.Grant(Config.ShieldWallSeconds);
        LastForced = Force(player, ShoutCandidates(player.transform.position, Config.ShieldWallRadius),
            Config.ShieldWallMaxTargets, Config.ShieldWallSeconds);
        Spells.PlayNamed("sfx_troll_rock_destroyed", player.transform.position, 1f);
        try { player.m_perfectBlockEffect.Create(player.transform.position + Vector3.up, Quaternion.identity, null, 1f, -1, player.GetZDOID()); }
        catch { }
        RethemePlugin.Logger.LogInfo($"[shield_wall] immune for {Config.ShieldWallSeconds:0.#}s, forced {LastForced} monster(s)");
    }

    private static void CastWarlord(Player player)
    {
        WarlordCasts++;
        double end = Now + Config.WarlordSeconds;
        // One end time is shared by the warrior's bonus and every ally buffed by this shout.
        _warlordUntil = end;
        // The shout braces the warrior too.
        Kit.GrantBraced(Now, Config.WarlordSeconds);
        LastAlliesBuffed = 0;
        foreach (var ch in Physics.OverlapSphere(player.transform.position, Config.WarlordRadius)
            .Select(c => c.GetComponentInParent<Character>()).Where(
                c => c != null && c is not Player && c.IsTamed() && !c.IsDead()).Distinct())
        {
            AllyBuffs[ch] = end;
            // Tamed allies are healed a fraction of their max health.
            ch.Heal(ch.GetMaxHealth() * Config.WarlordAllyHealFraction, true);
            LastAlliesBuffed++;
        }
        BerserkerGame.FrenzyCue(player);
        RethemePlugin.Logger.LogInfo($"[warlord] shout for {Config.WarlordSeconds:0.#}s, +{Config.WarlordDamage:P0} damage, {LastAlliesBuffed} ally(ies)");
    }

    /// <summary>
    /// An empty Capstone id shows the unlock hint; any other value is reported as passive.
    /// </summary>
    internal static void CastCapstone(Player player)
    {
        var b = Build;
        if (b is null) return;
        player.Message(MessageHud.MessageType.TopLeft,
            b.Capstone == "" ? "Capstone: unlocks at level 20 with the Elder promotion"
            : "Your capstone is always active");
    }
}

[HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
internal static class WarriorMeleeScopePatch
{
    /// <summary>
    /// Harmony injects Attack's private fields through the triple-underscore names. The weapon
    /// class recorded here feeds OnMeleeHit.
    /// </summary>
    private static void Prefix(Character ___m_character, ItemDrop.ItemData ___m_weapon)
    {
        if (___m_character != Player.m_localPlayer || !ClassGate.IsWarrior) return;
        WarriorGame.InMelee = true;
        WarriorGame.MeleeWeapon = BerserkerGame.Classify(___m_weapon);
    }

    /// <summary>
    /// A finalizer runs even if DoMeleeAttack throws, so InMelee cannot stay set.
    /// </summary>
    private static void Finalizer() => WarriorGame.InMelee = false;
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class WarriorHitPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (!WarriorGame.InMelee || hit.GetAttacker() is not Player p || !WarriorGame.Owns(p)) return;
        WarriorGame.OnMeleeHit(p, __instance, hit);
        if (WarriorGame.WarlordActive)
            hit.m_damage.Modify(1f + WarriorGame.Config.WarlordDamage);
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
internal static class WarlordAllyDamagePatch
{
    private static void Prefix(HitData hit)
    {
        var attacker = hit.GetAttacker();
        // Player attackers are excluded; the warrior's own Warlord bonus comes from
        // WarriorHitPatch.
        if (attacker is not null and not Player && WarriorGame.AllyBuffed(attacker))
            hit.m_damage.Modify(1f + WarriorGame.Config.WarlordDamage);
    }
}

[HarmonyPatch(typeof(Character), "RPC_Damage")]
internal static class WarriorIncomingPatch
{
    private static void Prefix(Character __instance, HitData hit)
    {
        if (__instance is not Player p || !WarriorGame.Owns(p)) return;
        var attacker = hit.GetAttacker();
        // Counterstance runs before the engine handles the incoming hit, so a consumed charge
        // zeroes it first.
        if (attacker is not null)
            WarriorGame.TryCounterstance(p, attacker, hit);
    }
}
