// Stand-in for the game's placement modes of a spawn request.
namespace RoR2
{
    public enum PlacementMode
    {
        NearestNode,
        Direct,
        DirectWithoutRandomRotation
    }
}
