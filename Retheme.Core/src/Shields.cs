/*
 * Shield pooling and spirit volley helpers. Absorb drains two pools together. PackWardPetPool
 * scales the ward pool for a pet. SpiritVolleyMath scales lance damage per spirit and lays spirits
 * on a circle.
 */
using System;
using System.Collections.Generic;

namespace Retheme.Core
{
    public static class ShieldStack
    {
        public static float PackWardPetPool(MageConfig cfg, int level)
            => SpellMath.WardPool(cfg, level) * cfg.PackWardPetFraction;

        public static float Absorb(ref float poolA, ref float poolB, float damage)
        {
            if (damage <= 0f) { return 0f; }
            // Both pools lose the same amount, capped by the larger pool. For example, pools 10
            // and 30 against damage 20 absorb 20, leave 0 and 10, and return 0 damage.
            var available = Math.Max(Math.Max(0f, poolA), Math.Max(0f, poolB));
            var absorbed = Math.Min(available, damage);
            poolA = Math.Max(0f, poolA - absorbed);
            poolB = Math.Max(0f, poolB - absorbed);
            return damage - absorbed;
        }
    }

    public static class SpiritVolleyMath
    {
        public static float DamagePerSpirit(MageConfig cfg, float fullLanceDamage)
            => fullLanceDamage * cfg.SpiritDamageFactor;

        public static float TotalOnOneTarget(MageConfig cfg, float fullLanceDamage)
            => DamagePerSpirit(cfg, fullLanceDamage) * cfg.SpiritCount;

        /// <summary>
        /// Spreads points evenly around a circle. A count of 0 or less returns an empty list,
        /// because the loop never runs. For example, count 4 with radius 1 gives about (1,0),
        /// (0,1), (-1,0) and (0,-1).
        /// </summary>
        public static IReadOnlyList<(float X, float Y)> Ring(int count, float radius, float startAngle = 0f)
        {
            var result = new List<(float, float)>();
            for (var i = 0; i < Math.Max(0, count); i++)
            {
                var angle = startAngle + i * 2d * Math.PI / count;
                result.Add(((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius)));
            }
            return result;
        }
    }
}
