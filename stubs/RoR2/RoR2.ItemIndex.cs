// Stand-in for the game's item index: a catalog position, None when there is no item.
namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }
}
