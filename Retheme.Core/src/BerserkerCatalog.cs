namespace Retheme.Core;

/// <summary>
/// The Berserker: melee with any weapon, building Fury on hits and spending it on Frenzy and the
/// tier abilities. No tier depends on another.
/// </summary>
public static class BerserkerCatalog
{
    public const string Id = "berserker";

    public static readonly IReadOnlyList<TalentTier> Tiers = new[]
    {
        new TalentTier(1, 0, new[] { "relentless", "crushing", "hardened" }),
        new TalentTier(5, 0, new[] { "ravager", "giantbreaker", "bloodfury" }),
        new TalentTier(10, 0, new[] { "whirlwind", "crushing_blow" }),
        new TalentTier(15, 0, new[] { "wrath", "endurance", "bloodied" }),
        new TalentTier(20, 0, new[] { "titan_slam", "unchained" }),
        new TalentTier(30, 0, new[] { "rampage", "unbroken", "sundering" }),
        new TalentTier(40, 0, new[] { "bloodtithe", "momentum", "overcharge" }),
        new TalentTier(50, 0, new[] { "bloodbath", "last_stand" }),
    };

    public static readonly IReadOnlyList<string> Upgrades = new[]
    {
        "second_wind", "bloodlust", "thick_hide", "brutality",
    };

    public static readonly ClassDefinition Definition = new ClassDefinition(Id, "Berserker", Tiers, Upgrades);
}
