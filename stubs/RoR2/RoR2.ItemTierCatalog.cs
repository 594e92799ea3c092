// Stand-in for the game's item tier catalog: one tier def per tier, each with its logbook background.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class ItemTierCatalog
    {
        private static readonly Dictionary<ItemTier, ItemTierDef> tierDefs = new Dictionary<ItemTier, ItemTierDef>();

        // The art is missing, so each tier's background is a blank texture.
        public static ItemTierDef GetItemTierDef(ItemTier tier)
        {
            if (!tierDefs.TryGetValue(tier, out ItemTierDef def) || !def)
            {
                def = ScriptableObject.CreateInstance<ItemTierDef>();
                def.name = tier.ToString();
                def.bgIconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                tierDefs[tier] = def;
            }
            return def;
        }
    }
}
