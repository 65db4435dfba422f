/*
 * Keeps the plugin's per-character state in step with the game's profile load, player load and
 * player save. Before a profile loads, the state and the pet are reset; after the player loads,
 * the state is read from the store, offline rested XP is added and the saved pet is restored;
 * before the local player saves, the logout time is stamped and the state and pet are written
 * back. When the store is locked after an unreadable load, rested accrual and logout stamping are
 * skipped. In test mode the state is loaded only once and nothing is saved.
 */
using System;
using HarmonyLib;
using Retheme.Core;

namespace Retheme.Plugin
{
    // A fresh state before a profile loads, so nothing carries over between characters.
    [HarmonyPatch(typeof(PlayerProfile), "LoadPlayerData")]
    internal static class ProfileLoadResetPatch
    {
        private static void Prefix()
        {
            if (RethemePlugin.TestMode) return;
            RethemePlugin.State = CharacterState.CreateNew(RethemePlugin.Config, null);
            PetManager.Restore(null);
        }
    }

    [HarmonyPatch(typeof(Player), "Load")]
    internal static class PlayerLoadPatch
    {
        private static void Postfix(Player __instance)
        {
            // In test mode, later loads keep the state already in memory.
            if (RethemePlugin.TestMode && RethemePlugin.StateLoadedOnce) return;
            RethemePlugin.StateLoadedOnce = true;
            RethemePlugin.State = RethemePlugin.Store.Load(__instance);

            if (!RethemePlugin.TestMode && !RethemePlugin.Store.Locked)
            {
                // Accrual runs only when the loaded state is writable, so a locked save is not
                // changed by time spent offline.
                int accrued = RethemePlugin.State.ApplyOfflineAccrual(DateTimeOffset.UtcNow);
                if (accrued > 0)
                    RethemePlugin.Logger.LogInfo("[rested] +" + accrued + " rested XP (pool "
                        + RethemePlugin.State.RestedPool + ").");
            }

            if (!RethemePlugin.TestMode)
            {
                string pet;
                // The pet comes from the player's custom data under "retheme.pet"; with no entry,
                // null is passed, as in the reset above.
                PetManager.Restore(__instance.m_customData.TryGetValue("retheme.pet", out pet) ? pet : null);
            }

            RethemePlugin.Logger.LogInfo(RethemePlugin.Store.Locked
                ? "Saved Retheme state unreadable (" + RethemePlugin.Store.LoadError + "); preserved, saving disabled."
                : "Retheme state loaded: " + RethemePlugin.State.Encode());
        }
    }

    [HarmonyPatch(typeof(Player), "Save")]
    internal static class PlayerSavePatch
    {
        private static void Prefix(Player __instance)
        {
            if (RethemePlugin.TestMode) return;
            if (__instance != Player.m_localPlayer) return;

            // A locked store keeps its unreadable data, so no logout time is stamped on the
            // placeholder state.
            if (!RethemePlugin.Store.Locked)
                RethemePlugin.State.StampLogout(DateTimeOffset.UtcNow);

            // The pet encoding is written only when the store reports a successful save.
            if (RethemePlugin.Store.Save(__instance, RethemePlugin.State))
                __instance.m_customData["retheme.pet"] = PetManager.Encode();
        }
    }
}
