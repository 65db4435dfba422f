using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    // Proliferation, the mage ability.
    //
    // When an affected enemy dies, its element spreads to the enemies within
    // the proliferation radius of the dead body.
    //
    // The spread is decided while the body still exists, from the OnDeath
    // Prefix, and the ring is measured around the body.
    internal static class Proliferation
    {
        internal static readonly ProliferationMarks Marks = new ProliferationMarks();

        // Victim keys already handled in the last 10 seconds, so the same death
        // cannot trigger a second spread.
        private static readonly Dictionary<long, float> Handled =
            new Dictionary<long, float>();

        internal static int Spreads;
        internal static int LastTargets;
        internal static int LastGeneration;
        internal static float LastDamage;
        internal static string LastElement = "";

        // Whether a creature carries the given element's status (frost: Chill
        // at any level or frozen, lightning: Shock, fire: Burning).
        internal static bool Affected(Character c, string element)
        {
            switch (element)
            {
                case "frost":
                    return ChillSystem.Meter(c) > 0.01 || ChillSystem.IsFrozen(c);
                case "lightning":
                    return ShockSystem.IsShocked(c);
                default:
                    return c.GetSEMan() != null
                           && c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
            }
        }

        private static bool Enemy(Character c)
        {
            return c != null && !(c is Player) && !c.IsTamed();
        }

        // Main entry: called from the OnDeath Prefix while the body is intact.
        internal static void OnDeath(Character victim)
        {
            // Damage from a spread is attributed to the local player, so there is nothing to
            // spread without one.
            if (!Spells.Proliferation || !Enemy(victim) || Player.m_localPlayer == null)
            {
                return;
            }
            MageConfig cfg = RethemePlugin.Config;
            long key = ChillSystem.Key(victim);
            float now = Time.time;
            // A second OnDeath call for the same key within 10 seconds is ignored, so one death
            // never spreads twice.
            if (Handled.TryGetValue(key, out float at) && now - at < 10f)
            {
                return;
            }
            Handled[key] = now;
            // Entries older than 10 seconds are pruned on every death so the table stays small.
            // The keys are copied to a list first because a Dictionary cannot be changed while it
            // is being enumerated.
            foreach (long k in Handled.Where(kv => now - kv.Value >= 10f).Select(kv => kv.Key).ToList())
            {
                Handled.Remove(k);
            }
            string element = Spells.Element;
            // The body carries its own mark when it was itself a casualty of a
            // recorded spread, so the next ring inherits its generation.
            int generation = Marks.Generation(key, now);
            // The mark is dropped once read, so a stale generation cannot carry over to a later
            // death under the same key.
            Marks.Forget(key);
            if (!ProliferationMath.ShouldSpread(cfg, true, Affected(victim, element), generation))
            {
                return;
            }
            // The new ring is one generation past the body's, so each generation deals weaker
            // damage.
            Spread(Player.m_localPlayer, victim, element, cfg, generation + 1);
        }

        internal static void Spread(Player player, Character from, string element,
                                    MageConfig cfg, int generation = 1)
        {
            Vector3 o = from.transform.position;
            // Colliders that belong to no Character give null, and Enemy rejects it. Distinct
            // collapses a creature with several colliders into one entry. Keys in Handled are
            // bodies that died within the last 10 seconds, so they are skipped.
            List<Character> ring = Physics.OverlapSphere(from.GetCenterPoint(), cfg.ProliferationRadius)
                .Select(c => c.GetComponentInParent<Character>())
                .Where(c => Enemy(c) && c != from && !c.IsDead()
                            && !Handled.ContainsKey(ChillSystem.Key(c)))
                .Distinct()
                .ToList();
            // Pick returns indices into ring, so the list passed here must keep ring's order.
            IReadOnlyList<int> hit = ProliferationMath.Pick(cfg, o.x, o.z,
                ring.Select(c => (c.transform.position.x, c.transform.position.z)).ToList());
            float strength = SpellMath.Damage(cfg,
                cfg.BoltDamage * SpellMath.BoltLevelFactor(cfg, RethemePlugin.State.Level),
                Spells.Caster, false);
            // Computed once, so every target in this ring takes the same amount.
            float damage = ProliferationMath.Damage(cfg, strength, generation);
            Spells.PlayEffect(from.GetCenterPoint(), element, 1f);
            foreach (int i in hit)
            {
                Character c = ring[i];
                // Mark the target with this generation, so its own death can
                // spread again.
                Marks.Mark(cfg, ChillSystem.Key(c), Time.time, generation);
                HitData h = new HitData();
                h.m_point = c.GetCenterPoint();
                h.m_dir = (c.transform.position - o).normalized;
                h.m_skill = Skills.SkillType.ElementalMagic;
                Spells.SetElement(h, damage, false);
                h.SetAttacker(player);
                c.Damage(h);
                Spells.PlayEffect(c.GetCenterPoint(), element, 1f);
            }
            Marks.Prune(Time.time);
            Spreads++;
            LastGeneration = generation;
            LastTargets = hit.Count;
            LastDamage = damage;
            LastElement = element;
            RethemePlugin.Logger.LogInfo(
                $"[proliferation] {element} spread (generation {generation}) from {from.m_name} to {hit.Count} enemy(ies), {damage:0.#} each");
        }

        // Fresh test run.
        internal static void Reset()
        {
            Marks.Clear();
            Handled.Clear();
            Spreads = 0;
            LastGeneration = 0;
            LastTargets = 0;
            LastDamage = 0f;
            LastElement = "";
        }
    }

    // Fires the proliferation spread before the body is destroyed.
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class ProliferationDeathPatch
    {
        /// <summary>
        /// A Prefix runs before the game's own OnDeath, while the body still exists to measure the
        /// ring from.
        /// </summary>
        private static void Prefix(Character __instance)
        {
            Proliferation.OnDeath(__instance);
        }
    }
}
