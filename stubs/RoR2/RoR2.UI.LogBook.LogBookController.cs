// Stand-in for the game's logbook: which items it offers and the entries it builds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2.UI.LogBook
{
    public class LogBookController
    {
        // The stand-in logbook leaves out unknown items and Hex-tier items.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool CanSelectItemEntry(ItemDef itemDef)
        {
            return itemDef != null && itemDef.tier != ItemTier.Hex;
        }

        // One entry per catalogued item, carrying its pickup.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Entry[] BuildPickupEntries()
        {
            var entries = new List<Entry>();
            for (var i = 0; ItemCatalog.GetItemDef((ItemIndex)i) != null; i++)
            {
                entries.Add(new Entry { extraData = PickupCatalog.FindPickupIndex((ItemIndex)i) });
            }
            return entries.ToArray();
        }

        public static class CommonAssets
        {
            public static Texture tier1BgIcon { get; set; }

            public static Texture tier3BgIcon { get; set; }
        }
    }
}
