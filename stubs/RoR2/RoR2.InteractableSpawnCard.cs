// Stand-in for the game's spawn card of interactables; spawns like any spawn card.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class InteractableSpawnCard : SpawnCard
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override GameObject Spawn(Vector3 position, Quaternion rotation, DirectorSpawnRequest directorSpawnRequest)
        {
            return base.Spawn(position, rotation, directorSpawnRequest);
        }
    }
}
