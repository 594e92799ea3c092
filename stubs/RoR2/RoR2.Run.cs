// Stand-in for the game's run: the current run, its treasure generator and its drop lists.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class Run : MonoBehaviour
    {
        private static Run current;

        // The enabled run; adding a new Run starts a new run.
        public static Run instance => current ? current : null;

        public Rng treasureRng;
        public List<PickupIndex> availableTier1DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier2DropList = new List<PickupIndex>();
        public List<PickupIndex> availableTier3DropList = new List<PickupIndex>();
        public List<PickupIndex> availableBossDropList = new List<PickupIndex>();
        public List<PickupIndex> availableLunarItemDropList = new List<PickupIndex>();
        public List<PickupIndex> availableCursedTierDropList = new List<PickupIndex>();

        // Seeds the treasure generator from UnityEngine.Random and fills the drop lists from the
        // item catalog by tier.
        private void Awake()
        {
            DontDestroyOnLoad(gameObject);
            // This stub seeds the generator from UnityEngine.Random, while the game derives it
            // from the run's seed, so two runs with the same seed give the same drops there.
            treasureRng = new Rng((ulong)Random.Range(0, int.MaxValue));
            // Every item not tagged out of drop lists is added here; the game also leaves out
            // items that the run's expansions or unlocks exclude.
            foreach (ItemDef item in ItemCatalog.itemDefs)
            {
                if (item.tags != null && System.Array.IndexOf(item.tags, ItemTag.IgnoreForDropList) >= 0)
                {
                    continue;
                }
                List<PickupIndex> list = DropList(item.tier);
                list?.Add(PickupCatalog.FindPickupIndex(item.itemIndex));
            }
        }

        private List<PickupIndex> DropList(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return availableTier1DropList;
                case ItemTier.Tier2: return availableTier2DropList;
                case ItemTier.Tier3: return availableTier3DropList;
                case ItemTier.Boss: return availableBossDropList;
                case ItemTier.Lunar: return availableLunarItemDropList;
                case ItemTier.Cursed: return availableCursedTierDropList;
                default: return null;
            }
        }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }

        /// <summary>
        /// This does nothing in the stub; the game picks and loads the next stage.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AdvanceStage()
        {
        }
    }
}
