// Stand-in for the game's director core: places spawn requests on the stage's nodes.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public static class DirectorCore
    {
        // The stage's spawn nodes [driver-facing].
        public static readonly List<Vector3> nodePositions = new List<Vector3>();

        // Spawns the card at the found position; a spawned master gets its body. Null when no position was found.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject TrySpawnObject(DirectorSpawnRequest spawnRequest)
        {
            var spawnPosition = new SpawnPosition();
            if (!TryGetSpawnPosition(spawnRequest, ref spawnPosition))
            {
                return null;
            }
            var rotation = spawnRequest.placementRule.rotation;
            var spawned = spawnRequest.spawnCard.DoSpawn(spawnPosition.position, rotation, spawnRequest).spawnedInstance;
            var master = spawned ? spawned.GetComponent<CharacterMaster>() : null;
            if (master && master.bodyPrefab)
            {
                master.SpawnBody(spawnPosition.position, rotation);
            }
            return spawned;
        }

        // Direct placement uses the rule's position; otherwise the node nearest the target (or the rule's position).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryGetSpawnPosition(DirectorSpawnRequest spawnRequest, ref SpawnPosition spawnPosition)
        {
            var rule = spawnRequest.placementRule;
            if (rule.placementMode != PlacementMode.NearestNode)
            {
                spawnPosition.position = rule.position;
                return true;
            }
            var center = rule.spawnOnTarget ? rule.spawnOnTarget.position : rule.position;
            var found = false;
            foreach (var node in nodePositions)
            {
                if (!found || (node - center).sqrMagnitude < (spawnPosition.position - center).sqrMagnitude)
                {
                    spawnPosition.position = node;
                    found = true;
                }
            }
            return found;
        }
    }
}
