// Stand-in for the game's choice of how a reward item is kept.
namespace RoR2
{
    public enum ItemRewardStorage
    {
        Temporary,
        Permanent
    }
}
