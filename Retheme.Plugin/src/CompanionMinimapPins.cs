using Splatform;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>
    /// Minimap pins for a living revenant, wolf and friendly pet. Each map update moves every pin
    /// to its companion's position, so the companion is easy to find; a pin goes as soon as its
    /// companion dies.
    /// </summary>
    internal static class CompanionMinimapPins
    {
        /// <summary>
        /// One pin per companion kind; null means no pin is currently on the map.
        /// </summary>
        private static Minimap.PinData _revenant;
        private static Minimap.PinData _wolf;
        private static Minimap.PinData _pet;

        internal static void Update(Minimap map)
        {
            Track(map, ref _revenant, NecromancerGame.RevenantChar, Ui.UiTheme.RevenantIcon);
            Track(map, ref _wolf, WolfManager.Current, Ui.UiTheme.WolfIcon);
            Track(map, ref _pet, PetManager.Current, Ui.UiTheme.PetIcon);
        }

        private static void Track(Minimap map, ref Minimap.PinData pin, Character who, Sprite icon)
        {
            // Unity's == also treats a destroyed character as null, so a despawned companion loses
            // its pin like a dead one.
            if (who == null || who.IsDead())
            {
                if (pin != null)
                {
                    map.RemovePin(pin);
                    pin = null;
                }
                return;
            }
            if (pin == null)
            {
                // The pin is not saved with the map. If AddPin yields null, the next update tries
                // again.
                pin = map.AddPin(who.transform.position, Minimap.PinType.Icon3, "", false, false, 0L, new PlatformUserID());
                if (pin == null) return;
                pin.m_icon = icon;
            }
            pin.m_pos = who.transform.position;
        }

        internal static void Clear(Minimap map)
        {
            // Removes whatever pins exist and forgets all three, so the next Update starts fresh.
            foreach (var pin in new[] { _revenant, _wolf, _pet })
                if (pin != null) map.RemovePin(pin);
            _pet = _wolf = _revenant = null;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Minimap), "Update")]
    internal static class MinimapCompanionPinPatch
    {
        private static void Postfix(Minimap __instance)
        {
            try { CompanionMinimapPins.Update(__instance); }
            catch (System.Exception ex)
            {
                // A cosmetic map pin must never break the map itself.
                RethemePlugin.Logger.LogWarning($"[minimap] companion pins failed: {ex.Message}");
            }
        }
    }
}
