// Stand-in for the game's base content: the item defs the plug-in and the tests name.
using UnityEngine;

namespace RoR2
{
    public static class RoR2Content
    {
        public static class Items
        {
            public static ItemDef TonicAffliction = Make("TonicAffliction", ItemTier.NoTier);
            public static ItemDef BoostHp = Make("BoostHp", ItemTier.NoTier);
            public static ItemDef BoostDamage = Make("BoostDamage", ItemTier.NoTier);

            // The vanilla Hexes.
            public static ItemDef HexHaunting = Make("HexHaunting", ItemTier.Hex);
            public static ItemDef Mimicry = Make("Mimicry", ItemTier.Hex);
            public static ItemDef RandomDebuffOnInteract = Make("RandomDebuffOnInteract", ItemTier.Hex);
            public static ItemDef OutOfTPRadius = Make("OutOfTPRadius", ItemTier.Hex);
            public static ItemDef SlipperyGround = Make("SlipperyGround", ItemTier.Hex);
            public static ItemDef LowerHealing = Make("LowerHealing", ItemTier.Hex);
            public static ItemDef ShareItemsWithEnemies = Make("ShareItemsWithEnemies", ItemTier.Hex);
            public static ItemDef WeakAssHamstring = Make("WeakAssHamstring", ItemTier.Hex);
            public static ItemDef RoamingItemDisable = Make("RoamingItemDisable", ItemTier.Hex);
            public static ItemDef HexCurse = Make("HexCurse", ItemTier.Hex);
            public static ItemDef Blindness = Make("Blindness", ItemTier.Hex);
            public static ItemDef BarrierEnemiesOnKill = Make("BarrierEnemiesOnKill", ItemTier.Hex);
            public static ItemDef IncreasedDifficulty = Make("IncreasedDifficulty", ItemTier.Hex);
            public static ItemDef HexMountain = Make("HexMountain", ItemTier.Hex);

            // Plain items, three per tier the run's drop lists hold.
            public static ItemDef CommonA = Make("CommonA", ItemTier.Tier1);
            public static ItemDef CommonB = Make("CommonB", ItemTier.Tier1);
            public static ItemDef CommonC = Make("CommonC", ItemTier.Tier1);
            public static ItemDef UncommonA = Make("UncommonA", ItemTier.Tier2);
            public static ItemDef UncommonB = Make("UncommonB", ItemTier.Tier2);
            public static ItemDef UncommonC = Make("UncommonC", ItemTier.Tier2);
            public static ItemDef RareA = Make("RareA", ItemTier.Tier3);
            public static ItemDef RareB = Make("RareB", ItemTier.Tier3);
            public static ItemDef RareC = Make("RareC", ItemTier.Tier3);
            public static ItemDef BossA = Make("BossA", ItemTier.Boss);
            public static ItemDef BossB = Make("BossB", ItemTier.Boss);
            public static ItemDef BossC = Make("BossC", ItemTier.Boss);
            public static ItemDef LunarA = Make("LunarA", ItemTier.Lunar);
            public static ItemDef LunarB = Make("LunarB", ItemTier.Lunar);
            public static ItemDef LunarC = Make("LunarC", ItemTier.Lunar);
            public static ItemDef CursedA = Make("CursedA", ItemTier.Cursed);
            public static ItemDef CursedB = Make("CursedB", ItemTier.Cursed);
            public static ItemDef CursedC = Make("CursedC", ItemTier.Cursed);

            // A cursed-book page, the tier the book rewards remove.
            public static ItemDef BookPage = Make("BookPage", ItemTier.Page);

            private static ItemDef Make(string name, ItemTier tier)
            {
                // Only the name, tier and removability are set, so these items have no tokens,
                // icons or models, unlike the game's item defs.
                ItemDef def = ScriptableObject.CreateInstance<ItemDef>();
                def.name = name;
                def.deprecatedTier = tier;
                def.canRemove = true;
                return def;
            }
        }
    }
}
