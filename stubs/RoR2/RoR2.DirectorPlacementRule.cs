// Stand-in for the game's placement rule of a spawn request.
using UnityEngine;

namespace RoR2
{
    public class DirectorPlacementRule
    {
        public PlacementMode placementMode;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform spawnOnTarget;
    }
}
