// Stand-in for the game's item definition asset.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class ItemDef : ScriptableObject
    {
        public ItemTier deprecatedTier;
        public string nameToken;
        public string pickupToken;
        public string descriptionToken;
        public string loreToken;
        public Sprite pickupIconSprite;
        public bool canRemove;
        public ItemTag[] tags;
        public GameObject pickupModelPrefab;

        // Assigned by ItemCatalog.Init.
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;

        /// <summary>
        /// This stub always reads the deprecated tier field; the game uses the tier definition
        /// asset when one is set.
        /// </summary>
        public ItemTier tier => deprecatedTier;

        public ColorIndex colorIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return TierColor(); }
        }

        // The palette has no separate dark shades, so the dark index is the tier colour too.
        public ColorIndex darkColorIndex
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return TierColor(); }
        }

        private ColorIndex TierColor()
        {
            switch (tier)
            {
                case ItemTier.Tier1: return ColorIndex.Tier1Item;
                case ItemTier.Tier2: return ColorIndex.Tier2Item;
                case ItemTier.Tier3: return ColorIndex.Tier3Item;
                case ItemTier.Boss: return ColorIndex.BossItem;
                default: return ColorIndex.None;
            }
        }
    }
}
