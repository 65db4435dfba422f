/*
 * Builds the Warrior board's display strings. TierName maps the six tier levels to fixed names,
 * and Describe assembles each option's sentence from WarriorConfig values at call time, so a
 * changed config value shows up in the text on the next call. Fractions go through P, which scales
 * by 100 and appends a percent sign; plain amounts such as seconds, metres and stamina go through
 * N. Both use at most two decimals and the invariant culture, so the text never gets a comma as
 * the decimal separator. The immovable text multiplies two config values for its percentage: a
 * BracedBlockSaving of 0.4 and an ImmovableBracedFraction of 0.5 print "20%". Target counts are
 * joined in directly, without P or N, and both methods return null for anything they don't know.
 */
using System.Globalization;

namespace Retheme.Core;

/// <summary>
/// Every string the Warrior board shows: tier names and option descriptions, read live from
/// config so the text shows the numbers the rules use.
/// </summary>
public static class WarriorText
{
    /// <summary>0.125 gives "12.5%".</summary>
    private static string P(double v) => (v * 100.0).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Formats plain amounts without scaling, keeping at most two decimals and dropping trailing
    /// zeros: 8.0 gives "8", 1.5 gives "1.5" and 3.14159 gives "3.14". The invariant culture keeps
    /// a point as the decimal separator whatever the player's locale.
    /// </summary>
    private static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Named after the WarriorBuild slot each tier fills; any other level returns null.</summary>
    public static string? TierName(int level) => level switch
    {
        1 => "Emphasis", 5 => "Specialization", 10 => "Maneuver", 15 => "Refinement",
        20 => "Capstone", 50 => "Ultimate", _ => null,
    };

    /// <summary>Unknown options return null, so the caller can fall back to other texts.</summary>
    public static string? Describe(string option, WarriorConfig c) => option switch
    {
        "duelist" => "Your parry window is " + P(c.DuelistWindow) + " wider, and a parry refunds "
            + P(c.DuelistParryRefund) + " of its stamina.",
        "sentinel" => "Blocks cost " + P(c.SentinelBlockSaving) + " less stamina, a guarded block opens the attacker for "
            + N(c.SentinelGuardedOpeningSeconds) + "s instead of " + N(c.GuardedOpeningSeconds) + "s, and a parry refunds "
            + P(c.SentinelParryRefund) + " of its stamina.",
        "bastion" => "One-handed weapons deal " + P(c.BastionDamage) + " more damage, and blocks with a shield cost "
            + P(c.BastionShieldBlockSaving) + " less stamina.",
        "heavy_arms" => "Two-handed weapons deal " + P(c.HeavyArmsDamage) + " more damage, their attacks cost "
            + P(c.HeavyArmsAttackStaminaSaving) + " less stamina and their blocks " + P(c.HeavyArmsBlockSaving) + " less.",
        "challenging_shout" => "Up to " + c.ShoutMaxTargets + " enemies within " + N(c.ShoutRadius) + " m turn on you for "
            + N(c.ShoutSeconds) + "s, and you are Braced for " + N(c.BracedSeconds) + "s: blocks cost "
            + P(c.BracedBlockSaving) + " less stamina. Costs " + N(c.ShoutStamina) + " stamina. Cooldown "
            + N(c.ShoutCooldown) + "s.",
        "counterstance" => "For " + N(c.CounterstanceSeconds) + "s, the next melee hit on you is parried and deals no damage. Costs "
            + N(c.CounterstanceStamina) + " stamina. Cooldown " + N(c.CounterstanceCooldown) + "s.",
        "exacting" => "Openings last " + N(c.ExactingOpeningSeconds) + "s longer, and your hits into them deal "
            + P(c.ExactingBonus) + " more damage.",
        "unyielding" => "Parries refund " + P(c.UnyieldingRefundBonus) + " more of their stamina, and blocks cost "
            + P(c.UnyieldingBlockSaving) + " less stamina.",
        "opportunist" => "Each hit into an opening refunds " + N(c.OpportunistHitRefund) + " stamina, and the first one cuts "
            + "your maneuver cooldown by " + N(c.OpportunistCooldownReduction) + "s.",
        "perfect_riposte" => "A parry arms a riposte for " + N(c.RiposteWindowSeconds) + "s: your next hit on that enemy deals "
            + P(c.PerfectRiposteBonus) + " more damage, staggers it unless it is a boss, and refunds "
            + N(c.RiposteRefund) + " stamina.",
        "immovable" => "A block that would break your guard holds at 0 stamina instead, once every "
            + N(c.ImmovableCooldown) + "s. Blocks cost at least " + P(c.BracedBlockSaving * c.ImmovableBracedFraction)
            + " less stamina.",
        "shield_wall" => "For " + N(c.ShieldWallSeconds) + "s you take no damage and no knockback, and up to "
            + c.ShieldWallMaxTargets + " monsters within " + N(c.ShieldWallRadius) + " m turn on you. Cooldown "
            + N(c.ShieldWallCooldownSeconds) + "s.",
        "warlord" => "A battle shout: for " + N(c.WarlordSeconds) + "s you and your companions within "
            + N(c.WarlordRadius) + " m deal " + P(c.WarlordDamage) + " more damage, you are Braced, and your companions heal "
            + P(c.WarlordAllyHealFraction) + " of their health. Cooldown " + N(c.WarlordCooldownSeconds) + "s.",
        _ => null,
    };
}
