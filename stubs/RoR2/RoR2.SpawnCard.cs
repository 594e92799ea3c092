// Stand-in for the game's spawn card: a prefab the director can place.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class SpawnCard : ScriptableObject
    {
        public GameObject prefab;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual GameObject Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            return prefab ? Instantiate(prefab, position, rotation) : null;
        }

        // spawnedInstance is null when Spawn made nothing (or was skipped).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SpawnResult DoSpawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            return new SpawnResult { spawnedInstance = Spawn(position, rotation, directorSpawnRequest) };
        }
    }
}
