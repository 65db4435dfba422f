/*
 * Coroutine that opens the spellbook dialog, captures tabs 0 to 2 as retheme-shot-N.png under the
 * BepInEx root and then closes the dialog; it does nothing when there is no inventory GUI.
 */
using System.Collections;
using System.IO;
using BepInEx;
using Retheme.Plugin.Ui;
using UnityEngine;

namespace Retheme.Plugin
{
    internal static class UiShots
    {
        internal static IEnumerator Run()
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null)
            {
                yield break;
            }

            SpellbookDialog.Open(gui);
            for (int tab = 0; tab < 3; tab++)
            {
                SpellbookDialog.SelectTab(tab);
                yield return new WaitForSeconds(1.5f);
                ScreenCapture.CaptureScreenshot(Path.Combine(Paths.BepInExRootPath, $"retheme-shot-{tab}.png"));
                yield return new WaitForSeconds(1.5f);
            }

            SpellbookDialog.Close();
        }
    }
}
