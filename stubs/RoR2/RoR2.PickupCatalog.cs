// Stand-in for the game's pickup catalog: one pickup per item, per item tier and per key item.
using System;
using System.Collections.Generic;

namespace RoR2
{
    public static class PickupCatalog
    {
        private static readonly List<PickupDef> pickupDefs = new List<PickupDef>();
        private static readonly Dictionary<ItemIndex, PickupIndex> itemToPickup = new Dictionary<ItemIndex, PickupIndex>();
        private static readonly Dictionary<ItemTier, PickupIndex> tierToPickup = new Dictionary<ItemTier, PickupIndex>();
        private static readonly Dictionary<KeyItemIndex, PickupIndex> keyItemToPickup = new Dictionary<KeyItemIndex, PickupIndex>();

        // Called at the end of ItemCatalog.Init.
        internal static void Init()
        {
            pickupDefs.Clear();
            itemToPickup.Clear();
            tierToPickup.Clear();
            keyItemToPickup.Clear();
            // Only items, item tiers and the one key item get pickups here; the game's catalog
            // also covers equipment and other pickup kinds.
            foreach (ItemDef item in ItemCatalog.itemDefs)
            {
                itemToPickup[item.itemIndex] = Add(new PickupDef { internalName = "ItemIndex." + item.name, itemIndex = item.itemIndex });
            }
            foreach (ItemTier tier in Enum.GetValues(typeof(ItemTier)))
            {
                tierToPickup[tier] = Add(new PickupDef { internalName = "ItemTier." + tier });
            }
            KeyItemDef book = DLC4Content.KeyItems.CursedBook;
            if (book)
            {
                keyItemToPickup[book.keyItemIndex] = Add(new PickupDef { internalName = "KeyItemIndex." + book.name, keyItemIndex = book.keyItemIndex });
            }
        }

        private static PickupIndex Add(PickupDef def)
        {
            pickupDefs.Add(def);
            return new PickupIndex(pickupDefs.Count - 1);
        }

        public static PickupIndex FindPickupIndex(ItemIndex itemIndex)
        {
            return itemToPickup.TryGetValue(itemIndex, out PickupIndex index) ? index : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(ItemTier tier)
        {
            return tierToPickup.TryGetValue(tier, out PickupIndex index) ? index : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(KeyItemIndex keyItemIndex)
        {
            return keyItemToPickup.TryGetValue(keyItemIndex, out PickupIndex index) ? index : PickupIndex.none;
        }

        public static PickupDef GetPickupDef(PickupIndex pickupIndex)
        {
            int i = pickupIndex.value;
            return i >= 0 && i < pickupDefs.Count ? pickupDefs[i] : null;
        }
    }
}
