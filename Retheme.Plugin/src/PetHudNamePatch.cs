/*
 * Postfix on EnemyHud.UpdateHuds that walks the private hud map. For pets, wolves and minions it
 * deactivates the "Name", "Alerted" and "Aware" children of each hud's GUI object. Exceptions are
 * logged as warnings.
 */
using System;
using System.Collections;
using System.Reflection;
using Retheme.Core;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Retheme.Plugin
{
    // Hides the name and the Alerted/Aware markers over pets, wolves and minions.
    [HarmonyPatch(typeof(EnemyHud), "UpdateHuds")]
    internal static class PetHudNamePatch
    {
        /// <summary>
        /// Resolved lazily from the first hud value's runtime type and then reused for every entry.
        /// </summary>
        static FieldInfo _gui;
        static readonly FieldInfo Huds = AccessTools.Field(typeof(EnemyHud), "m_huds");

        static void Postfix(EnemyHud __instance)
        {
            try
            {
                // A missing field, a non-dictionary value or an empty map ends the pass early.
                if (!(Huds?.GetValue(__instance) is IDictionary map) || map.Count == 0) return;
                foreach (DictionaryEntry entry in map)
                {
                    if (!(entry.Key is Character c) || !(PetManager.IsPet(c) || WolfManager.IsWolf(c) || NecromancerGame.IsMinion(c)))
                        continue;
                    if (entry.Value == null) continue;
                    if (_gui == null)
                        _gui = entry.Value.GetType().GetField("m_gui", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    var gui = _gui?.GetValue(entry.Value) as GameObject;
                    var name = gui != null ? gui.transform.Find("Name") : null;
                    // SetActive is called only while the child is still active, so repeated passes
                    // do nothing further.
                    if (name != null && name.gameObject.activeSelf) name.gameObject.SetActive(false);
                    foreach (var childName in new[] { "Alerted", "Aware" })
                    {
                        var child = gui != null ? gui.transform.Find(childName) : null;
                        if (child != null && child.gameObject.activeSelf) child.gameObject.SetActive(false);
                    }
                }
            }
            catch (Exception e) { RethemePlugin.Logger.LogWarning("[hud] pet name hide: " + e.Message); }
        }
    }
}
