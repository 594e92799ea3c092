// Stand-in for the game's item tiers.
namespace RoR2
{
    public enum ItemTier
    {
        Tier1,
        Tier2,
        Tier3,
        Lunar,
        Boss,
        NoTier,
        Cursed,
        Hex,
        Page
    }
}
