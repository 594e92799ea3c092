// Stand-in for the game's item tags.
namespace RoR2
{
    public enum ItemTag
    {
        WorldUnique,
        IgnoreForDropList
    }
}
