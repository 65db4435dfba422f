using System.Linq;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// Each landed bolt leaves a small elemental zone at its impact point that ticks damage on
    /// creatures standing in it — never players, tamed or dead creatures.
    internal static class ElementalZones
    {
        /// The live tracked zones.
        internal static readonly ZoneTracker Tracker = new ZoneTracker();
        internal static int Created;
        internal static int TickHits;
        internal static float LastTickDamage;

        /// One zone per landed bolt.
        internal static void OnBoltLanded(Vector3 point, float boltDamage)
        {
            // With the feature off, no zone is tracked and Created stays unchanged.
            if (!Spells.ElementalZones) return;
            var cfg = RethemePlugin.Config;
            // the bolt was scaled up by the fire attunement; the zone ticks at unattuned strength.
            if (Spells.Element == "fire")
                boltDamage /= AttunementMath.Factor(cfg, Spells.AttunementRanks);
            Tracker.Add(cfg, point.x, point.y, point.z, boltDamage, Time.time);
            Created++;
        }

        /// Tick every zone that's due.
        internal static void Tick()
        {
            if (Tracker.Count == 0) return;
            var player = Player.m_localPlayer;
            // With no local player or with zones turned off, every pending zone is dropped rather
            // than left to tick later.
            if (player == null || !Spells.ElementalZones) { Tracker.Clear(); return; }
            var cfg = RethemePlugin.Config;

            foreach (var zone in Tracker.Due(cfg, Time.time))
            {
                var point = new Vector3(zone.X, zone.Y, zone.Z);
                Spells.PlayEffect(point, Spells.Element, 1);
                // Colliders on child objects resolve to their parent Character, and Distinct keeps
                // a creature with several colliders from being hit more than once per tick.
                var targets = Physics.OverlapSphere(point, cfg.ZoneRadius)
                    .Select(c => c.GetComponentInParent<Character>())
                    .Where(c => c != null && !(c is Player) && !c.IsTamed() && !c.IsDead())
                    .Distinct().ToList();
                foreach (var target in targets)
                {
                    var hit = new HitData
                    {
                        m_point = target.GetCenterPoint(),
                        m_skill = Skills.SkillType.ElementalMagic
                    };
                    Spells.SetElement(hit, zone.DamagePerTick, false);
                    hit.SetAttacker(player);
                    target.Damage(hit);
                    TickHits++;
                    // Holds only the per-tick damage of the most recent hit, across all zones.
                    LastTickDamage = zone.DamagePerTick;
                }
            }
        }

        /// Clear the tracker and its counters.
        internal static void Reset()
        {
            Tracker.Clear();
            Created = 0;
            TickHits = 0;
            LastTickDamage = 0;
        }
    }
}
