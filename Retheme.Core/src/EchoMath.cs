/*
 * Scales echo damage by EchoDamageFactor, floored at zero. ShouldResolve is true only for a
 * non-echo cast that is an area ability or hits a live target.
 */
using System;

namespace Retheme.Core
{
    public static class EchoMath
    {
        public static float Damage(MageConfig cfg, float originalDamage)
            => Math.Max(0f, originalDamage * cfg.EchoDamageFactor);

        public static bool ShouldResolve(bool isEcho, bool isAreaAbility, bool targetAlive)
            => !isEcho && isAreaAbility | targetAlive;
    }
}
