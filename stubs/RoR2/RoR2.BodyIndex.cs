// Stand-in for the game's body index; catalogued bodies count up from 0.
namespace RoR2
{
    public enum BodyIndex
    {
        None = -1
    }
}
