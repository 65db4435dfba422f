using Jotunn.Entities;
using Jotunn.Managers;

namespace Retheme.Plugin;

// retheme_arena — the feel-test: spawn the current step's enemies (clears previous ones first). Cheat-tagged.
internal sealed class ArenaCommand : ConsoleCommand
{
    public override string Name => "retheme_arena";
    public override string Help => "Spawn the feel-test enemies for the current step (clears any left over first).";
    public override bool IsCheat => true;

    /// <summary>
    /// With no console instance, the null-conditional call skips SpawnFeelArena entirely, so no
    /// enemies are spawned or cleared.
    /// </summary>
    public override void Run(string[] args) =>
        Console.instance?.Print(TestRunner.SpawnFeelArena());

    internal static void Register() => CommandManager.Instance.AddConsoleCommand(new ArenaCommand());
}
