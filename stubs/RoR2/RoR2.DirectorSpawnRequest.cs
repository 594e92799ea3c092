// Stand-in for the game's spawn request: what to spawn, where, with which random generator.
namespace RoR2
{
    public class DirectorSpawnRequest
    {
        public SpawnCard spawnCard;
        public DirectorPlacementRule placementRule;

        public DirectorSpawnRequest(SpawnCard spawnCard, DirectorPlacementRule placementRule, Rng rng)
        {
            this.spawnCard = spawnCard;
            this.placementRule = placementRule;
        }
    }
}
