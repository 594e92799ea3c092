// Stand-in for the game's inventory bar: the held items, in order, with their stack counts.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI
{
    public class ItemInventoryDisplay : MonoBehaviour
    {
        public Inventory inventory;
        // Stack count per item index.
        public int[] itemStacks = new int[0];
        // The held items; the first itemOrderCount entries are used.
        public ItemIndex[] itemOrder = new ItemIndex[0];
        public int itemOrderCount;

        // Refills the display from the inventory's permanent counts (one slot per catalogued item).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInventoryChanged()
        {
            var itemCount = 0;
            while (ItemCatalog.GetItemDef((ItemIndex)itemCount) != null)
            {
                itemCount++;
            }
            itemStacks = new int[itemCount];
            itemOrder = new ItemIndex[itemCount];
            itemOrderCount = 0;
            if (!inventory)
            {
                return;
            }
            for (var i = 0; i < itemCount; i++)
            {
                var stacks = inventory.GetItemCountPermanent((ItemIndex)i);
                if (stacks > 0)
                {
                    itemStacks[i] = stacks;
                    itemOrder[itemOrderCount++] = (ItemIndex)i;
                }
            }
        }
    }
}
