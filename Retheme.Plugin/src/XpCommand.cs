using Jotunn.Entities;
using Jotunn.Managers;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin;

/// <summary>
/// Console command retheme_xp: grants XP to the active class through the same
/// combat routing as a kill, and prints how it was split.
/// </summary>
internal sealed class XpCommand : ConsoleCommand
{
    public override string Name => "retheme_xp";
    public override string Help =>
        "retheme_xp <amount>: grant XP to the active class through the normal routing.";
    /// <summary>
    /// Registered as a cheat command.
    /// </summary>
    public override bool IsCheat => true;

    public override void Run(string[] args)
    {
        // Missing, non-numeric and negative amounts are rejected. Zero is accepted.
        if (args.Length < 1 || !int.TryParse(args[0], out var amount) || amount < 0)
        {
            Console.instance.Print("usage: retheme_xp <amount>");
            return;
        }

        // The level is captured before the grant, so MageFeedback can compare it with the level
        // after.
        var before = RethemePlugin.State.Level;
        var route = RethemePlugin.State.GrantCombatXp(amount);
        MageFeedback.OnGrant(route, before);
        Console.instance.Print(
            $"class +{route.ToClass}, mastery +{route.ToMastery}, discarded {route.Discarded}; " +
            $"level {RethemePlugin.State.Level}");
    }

    internal static void Register()
    {
        CommandManager.Instance.AddConsoleCommand(new XpCommand());
    }
}
