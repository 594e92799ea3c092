// Stand-in for the game's item catalog: indexes the content's item defs and finds them by name.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.ContentManagement;

namespace RoR2
{
    public static class ItemCatalog
    {
        private static readonly Dictionary<string, ItemIndex> itemNameToIndex = new Dictionary<string, ItemIndex>();

        internal static ItemDef[] itemDefs = new ItemDef[0];

        // Reads ContentManager._itemDefs as it stands now, gives each def its array position as
        // its index, then rebuilds the pickup catalog over the new items.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Init()
        {
            var defs = new List<ItemDef>();
            foreach (ItemDef def in ContentManager._itemDefs ?? new ItemDef[0])
            {
                if (def)
                {
                    defs.Add(def);
                }
            }
            itemDefs = defs.ToArray();
            itemNameToIndex.Clear();
            for (int i = 0; i < itemDefs.Length; i++)
            {
                itemDefs[i].itemIndex = (ItemIndex)i;
                itemNameToIndex[itemDefs[i].name] = (ItemIndex)i;
            }
            PickupCatalog.Init();
        }

        public static ItemIndex FindItemIndex(string name)
        {
            return name != null && itemNameToIndex.TryGetValue(name, out ItemIndex index) ? index : ItemIndex.None;
        }

        public static ItemDef GetItemDef(ItemIndex itemIndex)
        {
            int i = (int)itemIndex;
            return i >= 0 && i < itemDefs.Length ? itemDefs[i] : null;
        }
    }
}
