// Stand-in for the game's result of a spawn card's spawn.
using UnityEngine;

namespace RoR2
{
    public struct SpawnResult
    {
        public GameObject spawnedInstance;
    }
}
