namespace Retheme.Core
{
    /// <summary>
    /// The outcome of one killing blow.
    /// </summary>
    public readonly struct ReapingChain
    {
        /// <summary>Eitr to return.</summary>
        public float EitrRefund { get; }

        /// <summary>Seconds to trim off the killshot cooldown.</summary>
        public double CooldownTrim { get; }

        /// <summary>The heal that was asked for.</summary>
        public float HealRequest { get; }

        /// <summary>The heal that can actually land after capping.</summary>
        public float CappedHeal { get; }

        /// <summary>
        /// Internal, so only this assembly builds a chain. All values are set once here and are
        /// read-only afterward.
        /// </summary>
        internal ReapingChain(float eitrRefund, double cooldownTrim, float healRequest, float cappedHeal)
        {
            EitrRefund = eitrRefund;
            CooldownTrim = cooldownTrim;
            HealRequest = healRequest;
            CappedHeal = cappedHeal;
        }
    }
}
