/*
 * Changes the active class through the character state and runs the side effects of leaving the
 * old class only when the change succeeds. Mage pets, ward pools, roots and eitr regen are reset,
 * each other class's OnLeft is called, and passives are reapplied before a notice is queued.
 */
using Retheme.Core;

namespace Retheme.Plugin
{
    internal static class ClassSwitch
    {
        internal static SwitchResult Switch(string classId, bool resting)
        {
            var r = RethemePlugin.State.SwitchClass(classId, resting);
            if (r.Ok) OnSwitched(r);
            return r;
        }

        /// <summary>All side effects of a successful class change, in one place: leaving the old class and reapplying the passives.</summary>
        internal static void OnSwitched(SwitchResult r)
        {
            // Runs when either side of the switch is the Necromancer.
            if (r.From == ClassIds.Necromancer || r.To == ClassIds.Necromancer) MageFeedback.Clear();
            if (r.From == ClassIds.Mage)
            {
                PetManager.Dismiss();
                Spells.WardPool = 0f;
                RootSystem.Reset();
                PetManager.PackWardPool = 0f;
                RethemePlugin.Instance.RestoreBaseEitrRegen();
            }
            if (r.From == ClassIds.Berserker) BerserkerGame.OnLeft();
            if (r.From == ClassIds.Warrior) WarriorGame.OnLeft();
            if (r.From == ClassIds.Necromancer) NecromancerGame.OnLeft();
            if (r.From == ClassIds.Ranger) RangerGame.OnLeft();
            // Restores the spike on any switch while it is active, whatever the classes involved.
            if (LichSwapSpike.Active) LichSwapSpike.Restore(Player.m_localPlayer);
            RethemePlugin.Instance.ApplyPassives();
            RethemePlugin.Logger.LogInfo($"[class] {r.From ?? "none"} -> {r.To}");
            RethemePlugin.PendingNotice = $"Class: {RethemePlugin.State.ActiveDefinition?.DisplayName ?? r.To}.";
        }
    }
}
