namespace Retheme.Plugin;

/// <summary>
/// KillCredit calls OnKill for the player's own kills, beside BerserkerGame.OnKill. No Rogue class
/// exists (the catalogues hold Mage, Berserker, Necromancer, Ranger and Warrior), so a kill has
/// nothing to feed here: OnKill does nothing.
/// </summary>
internal static class RogueGame
{
    internal static void OnKill(Player local) { }
}
