namespace Retheme.Plugin;

// Game-internals query, not gameplay logic: whether a player has the resting status effect.
public static class RestingCheck
{
    // The engine's own resting state check.
    public static bool IsResting(Player player)
        => player != null && player.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting);
}
