/*
 * Holds one pending free cast. A roll after a paid cast may arm it and Consume spends it. While it
 * is ready, FreeCastEffect makes the cost zero and adds FreeCastDamageBonus to the damage.
 */
namespace Retheme.Core
{
    public sealed class FreeCastProc
    {
        public bool Armed { get; private set; }
        public bool RollAfterPaidCast(double chance, double roll)
        {
            // While already armed, no roll happens and false is returned, so procs never stack.
            // For example, chance 0.15 with roll 0.1 arms it.
            if (Armed) { return false; }
            if (roll < chance) { Armed = true; }
            return Armed;
        }
        public bool Consume()
        {
            var was = Armed;
            Armed = false;
            return was;
        }
        public void Arm()   => Armed = true;
        public void Reset() => Armed = false;
    }

    public static class FreeCastEffect
    {
        public static float Cost(float baseCost, bool freeCastReady)
            => freeCastReady ? 0f : baseCost;

        /// <summary>
        /// For example, a bonus of 0.30 turns 50 damage into 65.
        /// </summary>
        public static float Damage(MageConfig cfg, float damage, bool freeCastReady)
            => freeCastReady ? damage * (1f + cfg.FreeCastDamageBonus) : damage;
    }
}
