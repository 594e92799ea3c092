// Stand-in for the game's team index.
namespace RoR2
{
    public enum TeamIndex
    {
        Player,
        Monster,
        Lunar,
        Void
    }
}
