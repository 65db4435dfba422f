namespace Retheme.Plugin;

/// <summary>
/// What a Necromancer minion is. Stamped on the body's ZDO as an int, where PurgeStrays reads 0 as
/// "not a minion", so no member is 0.
/// </summary>
internal enum MinionKind
{
    Thrall = 1,
    Spectre = 2,
    Revenant = 3,
}
