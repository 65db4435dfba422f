/*
 * Fills the local player's inventory with fixed test kits: each public entry point picks a table
 * of (prefab, target stack, equip) entries and hands it to the private Give, which tops up every
 * entry to its target count and equips the flagged ones. The general ranked kit is clamped by
 * rank, has the Building list appended and is followed by one early axe, while the ranger kits go
 * through Give alone. GiveTrinket and GiveExtras work outside the tables, adding single items
 * found in ObjectDB or named by the caller. Prefabs that ObjectDB cannot resolve are skipped and
 * named in the log rather than failing the call.
 */
using System.Collections.Generic;
using System.Linq;
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// Function-test inventory seeds: a rank-appropriate weapon, gear and food so the tests
    /// start from a known kit.
    internal static class FeelKit
    {
        /// Meadows ranger kit: bow, wood and flint arrows, leather armor, food, meads and
        /// building materials.
        private static readonly (string Prefab, int Stack, bool Equip)[] RangerMeadows =
        {
            ("Bow", 1, true), ("ArrowWood", 50, false), ("ArrowFlint", 50, false),
            ("ArmorLeatherChest", 1, true), ("ArmorLeatherLegs", 1, true), ("HelmetLeather", 1, true),
            ("CookedDeerMeat", 5, false), ("CookedMeat", 5, false), ("Honey", 5, false),
            ("MeadHealthMinor", 3, false), ("MeadStaminaMinor", 3, false), ("Hammer", 1, false),
            ("Wood", 10, false), ("Stone", 10, false)
        };

        /// Ranger kits by rank (index = rank); ranks past the last entry clamp to it.
        private static readonly (string Prefab, int Stack, bool Equip)[][] RangerByRank =
        {
            RangerMeadows,
            new[] {
                ("BowFineWood", 1, true), ("ArrowBronze", 60, false), ("ArrowFlint", 40, false),
                ("ArmorBronzeChest", 1, true), ("ArmorBronzeLegs", 1, true), ("HelmetBronze", 1, true),
                ("CookedDeerMeat", 5, false), ("CookedMeat", 5, false), ("Honey", 5, false),
                ("MeadHealthMinor", 3, false), ("MeadStaminaMinor", 3, false), ("Hammer", 1, false),
                ("Wood", 10, false), ("Stone", 10, false)
            },
            new[] {
                ("BowHuntsman", 1, true), ("ArrowIron", 60, false), ("ArrowBronze", 40, false),
                ("ArmorIronChest", 1, true), ("ArmorIronLegs", 1, true), ("HelmetIron", 1, true),
                ("FishCooked", 5, false), ("CookedDeerMeat", 5, false), ("Honey", 5, false),
                ("MeadHealthMedium", 3, false), ("MeadStaminaMedium", 3, false), ("Hammer", 1, false),
                ("Wood", 10, false), ("Stone", 10, false)
            }
        };

        /// <summary>
        /// General kits indexed by rank 0 to 4; melee weapon, shield and armor are flagged for
        /// equipping while the bow is only carried, and rank 4 repeats rank 3 apart from an added
        /// MeadHealthMajor stack.
        /// </summary>
        private static readonly (string Prefab, int Stack, bool Equip)[][] ByRank =
        {
            new[] {
                ("Club", 1, true), ("Bow", 1, false), ("ArrowFlint", 40, false),
                ("ArmorLeatherChest", 1, true), ("ArmorLeatherLegs", 1, true),
                ("CookedMeat", 5, false), ("MeadHealthMinor", 3, false)
            },
            new[] {
                ("SwordBronze", 1, true), ("ShieldBronzeBuckler", 1, true),
                ("BowFineWood", 1, false), ("ArrowBronze", 40, false),
                ("ArmorBronzeChest", 1, true), ("ArmorBronzeLegs", 1, true), ("HelmetBronze", 1, true),
                ("CookedDeerMeat", 5, false), ("MeadHealthMinor", 3, false), ("MeadStaminaMinor", 2, false)
            },
            new[] {
                ("SwordIron", 1, true), ("ShieldIronBuckler", 1, true),
                ("BowHuntsman", 1, false), ("ArrowIron", 40, false),
                ("ArmorIronChest", 1, true), ("ArmorIronLegs", 1, true), ("HelmetIron", 1, true),
                ("FishCooked", 5, false), ("MeadHealthMedium", 3, false), ("MeadStaminaMedium", 2, false)
            },
            new[] {
                ("SwordSilver", 1, true), ("ShieldSilver", 1, true),
                ("BowDraugrFang", 1, false), ("ArrowSilver", 40, false),
                ("ArmorWolfChest", 1, true), ("ArmorWolfLegs", 1, true), ("HelmetDrake", 1, true), ("CapeWolf", 1, true),
                ("CookedWolfMeat", 5, false), ("Sausages", 5, false), ("TurnipStew", 5, false),
                ("MeadHealthMedium", 5, false), ("MeadStaminaMedium", 3, false), ("MeadFrostResist", 3, false)
            },
            new[] {
                ("SwordSilver", 1, true), ("ShieldSilver", 1, true),
                ("BowDraugrFang", 1, false), ("ArrowSilver", 40, false),
                ("ArmorWolfChest", 1, true), ("ArmorWolfLegs", 1, true), ("HelmetDrake", 1, true), ("CapeWolf", 1, true),
                ("CookedWolfMeat", 5, false), ("Sausages", 5, false), ("TurnipStew", 5, false),
                ("MeadHealthMajor", 3, false), ("MeadHealthMedium", 5, false), ("MeadStaminaMedium", 3, false),
                ("MeadFrostResist", 3, false)
            }
        };

        /// Construction materials and food added to every ranked kit.
        private static readonly (string Prefab, int Stack, bool Equip)[] Building =
        {
            ("Hammer", 1, false), ("Wood", 10, false), ("Stone", 10, false),
            ("CookedMeat", 5, false), ("CookedDeerMeat", 5, false), ("QueensJam", 5, false)
        };

        /// <summary>
        /// The ranger paths skip Building and the early axe, since their tables already carry a
        /// hammer, wood and stone.
        /// </summary>
        internal static void GiveRangerMeadows(Player player) => Give(player, RangerMeadows);
        /// <summary>
        /// Out-of-range ranks clamp to the table's ends: with three ranger kits, rank 5 gives index
        /// 2 and rank -1 gives index 0.
        /// </summary>
        internal static void GiveRanger(Player player, int rank) =>
            Give(player, RangerByRank[Mathf.Clamp(rank, 0, RangerByRank.Length - 1)]);

        /// Plains ranger: draugr fang bow, needle arrows, padded armor.
        internal static void GiveRangerPlains(Player player) => Give(player, new[] {
            ("BowDraugrFang", 1, true), ("ArrowNeedle", 100, false),
            ("ArmorPaddedCuirass", 1, true), ("ArmorPaddedGreaves", 1, true), ("HelmetPadded", 1, true),
            ("CookedDeerMeat", 5, false), ("CookedMeat", 5, false), ("Honey", 5, false),
            ("MeadHealthMedium", 3, false), ("MeadStaminaMedium", 3, false), ("Hammer", 1, false),
            ("Wood", 10, false), ("Stone", 10, false)
        });

        internal static void Give(Player player, int rank)
        {
            // Building follows the rank kit, so shared entries are harmless: at rank 0 CookedMeat
            // is topped up to 5 first, and Building's CookedMeat 5 then finds 5 already carried
            // and adds nothing.
            Give(player, ByRank[Mathf.Clamp(rank, 0, ByRank.Length - 1)].Concat(Building));
            // Runs after the kit so it does not count toward the logged stack total.
            GiveEarlyAxes(player);
        }

        /// <summary>
        /// Idempotent top-up: running it twice adds nothing the second time, because each entry
        /// only adds the shortfall against what the inventory already holds.
        /// </summary>
        private static void Give(Player player, IEnumerable<(string Prefab, int Stack, bool Equip)> kit)
        {
            Inventory inventory = player.GetInventory();
            int howMany = 0;
            List<string> unknown = new List<string>();
            foreach (var (prefab, stack, equip) in kit)
            {
                // A missing ObjectDB also lands here, so every entry is reported as unknown
                // instead of throwing.
                if (ObjectDB.instance?.GetItemPrefab(prefab) == null) { unknown.Add(prefab); continue; }
                // Counts across all stacks of that prefab, so 30 arrows split over two slots still
                // count as 30.
                int have = inventory.GetAllItems()
                    .Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab)
                    .Sum(i => i.m_stack);
                // For a target of 50 with 20 carried, 30 are added; howMany counts entries topped
                // up, not items.
                if (have < stack) { inventory.AddItem(prefab, stack - have, 1, 0, 0L, "", false, false); howMany++; }
                if (equip)
                {
                    // Equips the first matching stack found, whether it was just added or already
                    // carried.
                    var item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab);
                    if (item != null && !item.m_equipped) player.EquipItem(item, false);
                }
            }
            RethemePlugin.Logger.LogInfo(
                $"[test] feel kit: {howMany} stack(s) added" +
                (unknown.Count > 0 ? $", unknown prefabs: {string.Join(", ", unknown)}" : ""));
        }

        /// Adds one early axe unless the player already carries one.
        private static void GiveEarlyAxes(Player player)
        {
            Inventory inventory = player.GetInventory();
            // Returns before the add when the prefab cannot be resolved, logging it like Give
            // does.
            if (ObjectDB.instance?.GetItemPrefab("AxeEarly") == null) { RethemePlugin.Logger.LogInfo("[test] feel kit: unknown prefab AxeEarly"); return; }
            // Checks presence only, so a player already holding any AxeEarly gets no second one.
            if (!inventory.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "AxeEarly"))
                inventory.AddItem("AxeEarly", 1, 2, 0, 0L, "", false, false);
        }

        /// Gives and equips the first trinket with a full-bar effect. Returns its display name,
        /// or an empty string when none is found.
        internal static string GiveTrinket(Player player) {
            // Takes the first trinket in ObjectDB order that has a full-adrenaline status effect;
            // null entries and objects without ItemDrop are passed over.
            ItemDrop trinket = ObjectDB.instance == null ? null :
                ObjectDB.instance.m_items.Select(i => i == null ? null : i.GetComponent<ItemDrop>())
                    .FirstOrDefault(d => d != null
                        && d.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                        && d.m_itemData.m_shared.m_fullAdrenalineSE != null);
            // Callers get an empty string both when ObjectDB is missing and when no trinket
            // qualifies.
            if (trinket == null) { RethemePlugin.Logger.LogInfo("[test] feel kit: no trinket with a full-bar effect found"); return ""; }
            Inventory inventory = player.GetInventory();
            // Reuse the player's copy when one exists.
            string prefabName = trinket.gameObject.name;
            // A carried copy is preferred, so repeated calls do not stack duplicates; otherwise
            // the freshly added item is used.
            ItemDrop.ItemData item = inventory.GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefabName)
                ?? inventory.AddItem(prefabName, 1, 1, 0, 0L, "", false, false);
            // item can still be null when AddItem returns nothing, in which case equipping is
            // skipped and an empty name is returned.
            if (item != null && !item.m_equipped) player.EquipItem(item, false);
            RethemePlugin.Logger.LogInfo($"[test] feel kit trinket: {prefabName} ({item?.m_shared.m_name}), effect {item?.m_shared.m_fullAdrenalineSE?.name}");
            // Returns the item's shared display name, not the prefab name that was logged.
            return item?.m_shared.m_name ?? "";
        }

        /// Adds one of each named prefab the player doesn't carry yet; unknown prefabs are logged.
        internal static void GiveExtras(Player player, params string[] prefabs)
        {
            Inventory inventory = player.GetInventory();
            var unknown = new List<string>();
            foreach (string prefab in prefabs)
            {
                if (ObjectDB.instance?.GetItemPrefab(prefab) == null) { unknown.Add(prefab); continue; }
                // Presence is all that is checked: a prefab already carried in any amount is left
                // untouched, and missing ones arrive as a single item.
                if (!inventory.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab))
                    inventory.AddItem(prefab, 1, 1, 0, 0L, "", false, false);
            }
            // Unlike Give, nothing is logged when every prefab was known.
            if (unknown.Count > 0) RethemePlugin.Logger.LogInfo($"[test] feel kit extras, unknown prefabs: {string.Join(", ", unknown)}");
        }
    }
}
