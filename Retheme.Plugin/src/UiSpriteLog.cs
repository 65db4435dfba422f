/*
 * Logs which material, shader and sprite three crafting panel images use, then lists the names of
 * all loaded sprites that match a set of keywords.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace Retheme.Plugin
{
    internal static class UiSpriteLog
    {
        internal static void Run()
        {
            Component gui = InventoryGui.instance;
            // Find takes paths relative to the GUI; a missing child leaves the Image null, and the
            // null-conditional chain then prints an empty value.
            Image bkg = gui.transform.Find("root/Crafting/Bkg")?.GetComponent<Image>();
            Image pane = gui.transform.Find("root/Crafting/Decription")?.GetComponent<Image>();
            Image repair = gui.transform.Find("root/Crafting/RepairButton")?.GetComponent<Image>();
            RethemePlugin.Logger.LogInfo($"[uisprites] Bkg material={bkg?.material?.name} shader={bkg?.material?.shader?.name} sprite={bkg?.sprite?.name} | pane material={pane?.material?.name} | button material={repair?.material?.name}");

            // Names are de-duplicated, then matched case-insensitively, then sorted into a single
            // log line.
            var names = Resources.FindObjectsOfTypeAll<Sprite>()
                .Select(s => s.name).Distinct()
                .Where(n => Regex.IsMatch(n, "book|scroll|tome|rune|spell|staff|wand|magic|eitr|crystal", RegexOptions.IgnoreCase))
                .OrderBy(n => n);
            RethemePlugin.Logger.LogInfo("[uisprites] " + string.Join(", ", names));
        }
    }
}
