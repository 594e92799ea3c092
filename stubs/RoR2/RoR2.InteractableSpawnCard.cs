// Stand-in for the game's spawn card of interactables: its own Spawn places the prefab.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class InteractableSpawnCard : SpawnCard
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override GameObject Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            return prefab ? Instantiate(prefab, position, rotation) : null;
        }
    }
}
