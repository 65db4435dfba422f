namespace Retheme.Core;

/// <summary>The five class ids, as constants so they can stand in patterns.</summary>
public static class ClassIds
{
    public const string Mage = MageCatalog.Id;
    public const string Berserker = "berserker";
    public const string Necromancer = NecromancerCatalog.Id;
    public const string Ranger = RangerCatalog.Id;
    public const string Warrior = WarriorCatalog.Id;
}
