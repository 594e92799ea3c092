// Stand-in for the spawn card of a player's hostile copy.
namespace RoR2.Artifacts
{
    public class DoppelgangerSpawnCard : SpawnCard
    {
    }
}
