/*
 * Builds player-facing descriptions for four Revenant options, filling in the numbers from a
 * NecromancerConfig. N formats a number with at most two decimals in the invariant culture, and P
 * turns a fraction into a percentage through N. Any other option name gives null.
 */
using System.Globalization;
using HarmonyLib;
using Retheme.Core;

namespace Retheme.Plugin
{
    internal static class RevenantText
    {
        /// <summary>
        /// Trailing zeros are dropped, and the invariant culture keeps the decimal point a dot: 2.0
        /// gives "2", 1.5 gives "1.5", 0.333 gives "0.33".
        /// </summary>
        private static string N(double value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Config values are fractions: 0.25 becomes "25%" and 1.2 becomes "120%".
        /// </summary>
        private static string P(double fraction)
        {
            return N(fraction * 100.0) + "%";
        }

        internal static string Describe(string option, NecromancerConfig c)
        {
            switch (option)
            {
                case "revenant_berserker":
                    // Fury bonus and immunity seconds come straight from config, so the text
                    // follows any change in balance.
                    return "Your Revenant gains up to " + P(c.RevenantFuryMaxDamageBonus) +
                           " damage as it takes hits. It automatically uses Titan Slam and becomes" +
                           " immune for " + N(c.RevenantUltimateImmunitySeconds) +
                           " s when Last Stand triggers.";

                case "revenant_warrior":
                    return "Your Revenant takes " + P(c.RevenantGuardDamageReduction) +
                           " less damage within " + N(c.RevenantGuardRadius) +
                           " m of you. Its next hit after blocking or taking damage staggers." +
                           " It automatically taunts with Challenging Shout and becomes immune for " +
                           N(c.RevenantUltimateImmunitySeconds) + " s when Shield-Wall triggers.";

                case "greater_revenant":
                    // The scale is shown as a percentage, so a scale of 1.3 reads "130% size".
                    return "Your Revenant grows to " + P(c.GreaterRevenantScale) + " size and gains " +
                           P(c.GreaterRevenantHealthBonus) + " health and " +
                           P(c.GreaterRevenantDamageBonus) + " damage. It keeps its lineage.";

                case "bonded_host":
                    return "While your Revenant lives, your thralls share " +
                           P(c.BondedHostSignatureShare) +
                           " of its Fury or damage reduction. Thralls gain " +
                           N(c.BondedHostLifetimeBonusSeconds) +
                           " s of extra lifetime once, when your Revenant arrives or when raised while it lives.";
            }

            // Null is returned for any option not listed above.
            return null;
        }
    }
}
