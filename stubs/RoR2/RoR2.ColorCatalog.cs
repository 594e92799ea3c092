// Stand-in for the game's UI palette.
using UnityEngine;

namespace RoR2
{
    public static class ColorCatalog
    {
        public static Color32 GetColor(ColorIndex colorIndex)
        {
            // Only four item tiers get colours in this stub, and every other index gives opaque
            // grey, whereas the game's catalog has a colour for each index.
            switch (colorIndex)
            {
                case ColorIndex.Tier1Item:
                    return new Color32(255, 255, 255, 255);
                case ColorIndex.Tier2Item:
                    return new Color32(120, 255, 30, 255);
                case ColorIndex.Tier3Item:
                    return new Color32(230, 20, 20, 255);
                case ColorIndex.BossItem:
                    return new Color32(255, 235, 5, 255);
                default:
                    return new Color32(128, 128, 128, 255);
            }
        }
    }
}
