// Stand-in for the game's key item index; catalogued key items count up from 0.
namespace RoR2
{
    public enum KeyItemIndex
    {
        None = -1
    }
}
