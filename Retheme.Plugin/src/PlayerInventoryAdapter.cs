/*
 * Implements the core's IInventory over a game Inventory by translating an item prefab name into
 * the item's shared name through ObjectDB. When ObjectDB is not loaded or a name is unknown, the
 * count is 0 and removal is refused.
 */
using Retheme.Core;
using UnityEngine;

namespace Retheme.Plugin
{
    /// <summary>The one place Valheim names dissolve into the core's portable types.</summary>
    public sealed class PlayerInventoryAdapter : IInventory
    {
        private readonly Inventory _inventory;

        public PlayerInventoryAdapter(Inventory inventory)
        {
            _inventory = inventory;
        }

        public int Count(string itemName)
        {
            string shared = SharedName(itemName);
            return shared != null ? _inventory.CountItems(shared) : 0;
        }

        public bool Remove(string itemName, int amount)
        {
            if (amount <= 0) return false;

            string shared = SharedName(itemName);
            // All-or-nothing: it checks stock first, so a removal never goes through partially. It
            // returns false for a non-positive amount, an unknown item or too little stock.
            if (shared == null || _inventory.CountItems(shared) < amount) return false;

            _inventory.RemoveItem(shared, amount);
            return true;
        }

        private static string SharedName(string prefabName)
        {
            // Returns null when ObjectDB is not loaded, the prefab is missing or it has no
            // ItemDrop.
            if (ObjectDB.instance == null) return null;

            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData.m_shared.m_name;
        }
    }
}
