/*
 * One input of the picker: the item, and how many of it the player carries and nearby storage holds.
 */
using System.Linq;

namespace ValheimMods.Common.InputSelection
{
    public sealed record InputPreviewItem(ItemDrop Item, int InventoryCount, int StorageCount)
    {
        /// <summary>The stack total of that prefab in the inventory; 0 for no inventory.</summary>
        public static int Count(Inventory? inventory, string prefabName)
        {
            return inventory == null ? 0 : inventory.GetAllItems()
                .Where(item => item?.m_dropPrefab != null && item.m_dropPrefab.name == prefabName)
                .Sum(item => item.m_stack);
        }
    }
}
