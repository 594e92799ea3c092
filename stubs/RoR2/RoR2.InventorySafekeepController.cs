// Stand-in for the game's inventory safekeeper: sets aside the items it may keep and gives them back.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class InventorySafekeepController : MonoBehaviour
    {
        public struct SafekeptInventory
        {
            public Inventory inventory;
            public Dictionary<ItemIndex, int> items;
        }

        // What SafekeepInventory set aside, one entry per call.
        public readonly List<SafekeptInventory> safekeptInventories = new List<SafekeptInventory>();

        // Takes every item CanSafekeepItem allows out of the inventory; the rest stay.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SafekeepInventory(Inventory inventory)
        {
            var kept = new SafekeptInventory { inventory = inventory, items = new Dictionary<ItemIndex, int>() };
            foreach (ItemIndex itemIndex in inventory.itemAcquisitionOrder.ToArray())
            {
                if (CanSafekeepItem(itemIndex))
                {
                    int count = inventory.GetItemCountPermanent(itemIndex);
                    kept.items[itemIndex] = count;
                    inventory.RemoveItemPermanent(itemIndex, count);
                }
            }
            safekeptInventories.Add(kept);
        }

        // Gives back every kept item CanSafekeepItem allows.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RestoreInventory(ref SafekeptInventory safekept)
        {
            if (!safekept.inventory || safekept.items == null)
            {
                return;
            }
            foreach (KeyValuePair<ItemIndex, int> item in safekept.items)
            {
                if (CanSafekeepItem(item.Key))
                {
                    safekept.inventory.GiveItemPermanent(item.Key, item.Value);
                }
            }
            safekept.items.Clear();
        }

        // Every item may be kept in the stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanSafekeepItem(ItemIndex itemIndex)
        {
            return true;
        }
    }
}
