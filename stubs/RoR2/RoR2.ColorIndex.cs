// Stand-in for the game's palette index of UI colours.
namespace RoR2
{
    public enum ColorIndex
    {
        None,
        Tier1Item,
        Tier2Item,
        Tier3Item,
        BossItem,
        Tier1ItemDark,
        Tier3ItemDark,
        BossItemDark
    }
}
