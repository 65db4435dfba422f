using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>Test-only: <c>retheme_die</c> puts you down so you can fire the death
    /// penalty without a real death. Cheat-flagged, so it needs the <c>cheat</c> admin
    /// command or a single-player world — in multiplayer it stays out of ordinary
    /// players' tab-completion.</summary>
    internal sealed class DieCommand : ConsoleCommand
    {
        public override string Name => "retheme_die";

        public override string Help => "Kill yourself to test the Retheme death penalty.";

        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            // With no local player the command does nothing.
            if (player == null) return;
            var hit = new HitData();
            // One hit of 100000 damage, placed at the player's centre so it lands on the body.
            hit.m_damage.m_damage = 100000f;
            hit.m_point = player.GetCenterPoint();
            player.Damage(hit);
        }

        internal static void Register() => CommandManager.Instance.AddConsoleCommand(new DieCommand());
    }
}
