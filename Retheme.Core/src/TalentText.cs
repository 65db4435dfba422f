/*
 * Turns a talent option key into one player-facing sentence. Each sentence is built by joining
 * fixed text with the current MageConfig values, so the wording follows any changed setting.
 * Fractions pass through P to read as whole percentages, and lengths, damage and seconds pass
 * through N. Some values, such as target counts, are appended directly. Some lines derive their
 * number first: swift_bolt passes factor minus one, so a speed factor of 1.25 reads "25%" faster.
 * Cataclysm's per-wave damage is CataclysmDamage times CataclysmWaveFraction. An option key that
 * is not listed returns an empty string.
 */
using System.Globalization;

namespace Retheme.Core;

/// <summary>
/// Panel wording is a fact system: each option's line is built from the
/// settings the code actually reads, so a changed default can never leave a
/// stale number in the text.
/// </summary>
public static class TalentText
{
    /// <summary>
    /// Scales a fraction to a rounded whole percent, so 0.25 gives "25%" and 1.5 gives "150%". The
    /// invariant culture keeps the output the same on every system locale.
    /// </summary>
    private static string P(double v)
        => (v * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
    /// <summary>
    /// Writes at most two decimals and drops trailing zeros: 4 gives "4", 2.5 gives "2.5" and 3.456
    /// gives "3.46". The invariant culture always uses a dot as the decimal separator.
    /// </summary>
    private static string N(double v)
        => v.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>One line for a talent option; empty for unknown options.</summary>
    public static string Describe(string option, MageConfig c) => option switch
    {
        "caster" => "Your spells hit " + P(c.CasterDamageBonus)
            + " harder. Your companion is smaller and has " + P(c.CasterPetFactor)
            + " of the usual health and damage.",
        "conjurer" => "Your companion deals " + P(c.ConjurerCompanionBonus)
            + " more damage and has " + P(c.ConjurerCompanionBonus)
            + " more health. Your own spells are not boosted.",
        "fire" => "Firebolt, and a fire companion that throws flames from range"
            + " and burns what it hits.",
        "frost" => "Frostbolt (a volley of shards) and a frost ooze companion."
            + " Hits build Chill, and enough Chill freezes the target.",
        "lightning" => "Lightning Bolt, and a lightning golem companion that"
            + " tanks and draws enemies to it.",
        "elemental_burst" => "A blast centered on you: " + N(c.BurstDamage)
            + " damage in " + N(c.BurstRadius) + " m, up to " + c.BurstMaxTargets
            + " targets, with extra stagger. " + N(c.BurstEitrCost)
            + " Eitr, " + N(c.BurstCooldownSeconds) + " s cooldown.",
        "elemental_ward" => "Absorbs " + N(c.WardBase) + " damage plus "
            + N(c.WardPerLevel) + " per level for " + N(c.WardDurationSeconds)
            + " s. " + N(c.WardEitrCost) + " Eitr, "
            + N(c.WardCooldownSeconds) + " s cooldown.",
        "entangle" => "Roots enemies within " + N(c.EntangleRadius) + " m of"
            + " where you aim (up to " + c.EntangleMaxTargets + ") for "
            + N(c.EntangleSeconds) + " s. They can still attack. Bosses resist. "
            + N(c.EntangleEitrCost) + " Eitr, " + N(c.EntangleCooldownSeconds)
            + " s cooldown.",
        "pack_ward" => "Ward for you and your companion, each with an absorb"
            + " of " + N(c.WardBase) + " plus " + N(c.WardPerLevel)
            + " per level for " + N(c.WardDurationSeconds) + " s. "
            + N(c.WardEitrCost) + " Eitr, " + N(c.WardCooldownSeconds)
            + " s cooldown.",
        "potency" => "Spell Echo: after a Bolt, Burst, Convergence or Lance, the"
            + " same spell repeats once " + N(c.EchoDelaySeconds) + " s later"
            + " at " + P(c.EchoDamageFactor) + " damage, for free.",
        "flow" => "Free Cast: each paid cast has a " + P(c.FreeCastChance)
            + " chance to make the next cast free and " + P(c.FreeCastDamageBonus)
            + " stronger. Eitr Flow raises the chance.",
        "pack_echo" => "Each companion hit repeats once at "
            + P(c.EchoDamageFactor) + " damage.",
        "bulwark" => "Your companion carries a shield of "
            + P(c.BulwarkFractionAtSkill0) + " to "
            + P(c.BulwarkFractionAtSkill100) + " of its health (increased by"
            + " Elemental Magic skill). " + N(c.BulwarkRefreshSeconds)
            + " s cooldown.",
        "prismatic_lance" => "A piercing line up to " + N(c.LanceRange)
            + " m: " + N(c.LanceDamage) + " damage split between fire, frost"
            + " and lightning. The first " + c.LanceFullTargets + " targets"
            + " take full damage, then less. " + N(c.LanceEitrCost)
            + " Eitr, " + N(c.LanceCooldownSeconds) + " s cooldown.",
        "prismatic_convergence" => "A " + N(c.ConvergenceRadius) + " m area"
            + " where you aim (up to " + N(c.ConvergenceRange) + " m away): "
            + N(c.ConvergenceDamage) + " damage to each of up to "
            + c.ConvergenceMaxTargets + " targets, split between fire, frost"
            + " and lightning. " + N(c.ConvergenceEitrCost) + " Eitr, "
            + N(c.ConvergenceCooldownSeconds) + " s cooldown.",
        "cataclysm" => "A huge blast of fire, frost and lightning around you,"
            + " in " + c.CataclysmWaves + " waves of "
            + N(c.CataclysmDamage * c.CataclysmWaveFraction)
            + " damage each, within " + N(c.CataclysmRadius) + " m, up to "
            + c.CataclysmMaxTargets + " targets, with heavy stagger and"
            + " knockback. Costs " + P(c.CataclysmEitrFraction)
            + " of your max Eitr. " + c.CataclysmCooldownSeconds + "s cooldown.",
        "avatar" => "Your fire, frost and lightning companions all appear"
            + " beside you for " + N(c.AvatarSeconds) + "s and fight together,"
            + " each in its own element. Your normal companion stays. "
            + c.AvatarCooldownSeconds + "s cooldown.",
        "spirit_volley" => c.SpiritCount + " spirits appear around your"
            + " companion (or you) and each fires a Lance line at what you"
            + " aimed, for " + P(c.SpiritDamageFactor) + " of a full Lance. "
            + N(c.SpiritVolleyEitrCost) + " Eitr, "
            + N(c.SpiritVolleyCooldownSeconds) + " s cooldown.",
        "swift_bolt" => "Swift Bolt: your bolt flies " + P(c.SwiftBoltSpeedFactor - 1)
            + " faster and reaches " + P(c.SwiftBoltRangeFactor - 1)
            + " farther. Easier to land at range and on moving targets.",
        "splash" => "Splash: your bolt also hits every other enemy within "
            + N(c.SplashRadius) + " m of where it lands for " + P(c.SplashDamageFactor)
            + " of its damage, with its element.",
        "siphon" => "Siphon: your bolt hits heal your companion for "
            + P(c.BoltSiphonFraction) + " of the damage they deal. While it is"
            + " fallen, each bolt you cast brings it back "
            + N(c.SiphonRecoverySeconds) + " s sooner.",
        "rally" => "Rally: each bolt hit makes your companion attack and move "
            + P(c.RallySpeedBonus) + " faster for " + N(c.RallySeconds)
            + " s. Hits reset the timer.",
        "greater_companion" => "Greater Companion: your companion grows larger,"
            + " with " + P(c.GreaterCompanionHealthBonus) + " more health and "
            + P(c.GreaterCompanionDamageBonus) + " more damage. Each of its hits"
            + " has a " + P(c.TripleHitChance) + " chance to land three times."
            + " With Siphon, bolts heal it for " + P(c.GreaterSiphonFraction)
            + " of their damage and bring it back "
            + N(c.GreaterSiphonRecoverySeconds) + " s sooner.",
        "shared_bond" => "Shared Bond: while your companion lives, "
            + P(c.SharedBondFraction) + " of the damage you take goes to it"
            + " instead. Its own shields still protect it.",
        "elemental_zones" => "Elemental Zones: where your bolt lands it leaves a"
            + " field of your element with a " + N(c.ZoneRadius) + " m radius for "
            + N(c.ZoneSeconds) + " s. Enemies in it take " + P(c.ZoneDamagePerSecond)
            + " of the bolt's damage each second, with your element's effect. Up"
            + " to " + c.ZoneMaxCount + " fields at once; a new one fades the"
            + " oldest.",
        "proliferation" => "Proliferation: when an enemy affected by your element"
            + " dies, the element spreads to up to " + c.ProliferationMaxTargets
            + " enemies within " + N(c.ProliferationRadius) + " m of it, each hit"
            + " for " + P(c.ProliferationDamageFactor) + " of a bolt: fire spreads"
            + " the burn, frost bursts cold and builds Chill, lightning chains"
            + " Shock. A spread can carry on for " + c.ProliferationMaxGenerations
            + " generations in all, each hitting for less.",
        _ => "",
    };
}
