using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Retheme.Plugin.Ui;

[HarmonyPatch(typeof(InventoryGui), "Show")]
static class SpellbookDialogPatch
{
    private static void Postfix(InventoryGui __instance) => SpellbookDialog.EnsureBuilt(__instance);
}

/// <summary>
/// Skips hiding the inventory while <see cref="KeyBinds.BlockInventoryHide"/> is set;
/// otherwise closes the spellbook dialog along with the inventory.
/// </summary>
[HarmonyPatch(typeof(InventoryGui), "Hide")]
static class SpellbookDialogHidePatch
{
    private static bool Prefix() => !KeyBinds.BlockInventoryHide;

    private static void Postfix()
    {
        // Harmony runs postfixes even when the prefix skips Hide, so recheck the flag to keep the
        // dialog open with the inventory.
        if (!KeyBinds.BlockInventoryHide)
            SpellbookDialog.Close();
    }
}
