/*
 * Console command "spellbook" that opens or closes the spellbook panel; Register adds it to
 * Jotunn's command manager.
 */
using Jotunn.Entities;
using Jotunn.Managers;

namespace Retheme.Plugin
{
    internal sealed class SpellbookCommand : ConsoleCommand
    {
        public override string Name => "spellbook";
        public override string Help => "Open the Mage spellbook (Talents / Mastery / Promotion).";

        public override void Run(string[] args)
        {
            // Any arguments are ignored.
            SpellbookPanel.Toggle();
        }

        internal static void Register()
        {
            CommandManager.Instance.AddConsoleCommand(new SpellbookCommand());
        }
    }
}
