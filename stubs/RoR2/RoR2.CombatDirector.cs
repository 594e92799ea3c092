// Stand-in for the game's combat director: spawns monsters, possibly as elites.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CombatDirector : MonoBehaviour
    {
        public struct SpawnArgs
        {
            public EliteDef eliteDef;
            public SpawnCard spawnCard;
        }

        public static EliteTierDef[] eliteTiers;

        public TeamIndex teamIndex;
        public bool isHalcyonShrineSpawn;

        // The elite the last Spawn used [driver-facing].
        public EliteDef lastElite;

        // Reads args.eliteDef once; a patch may replace the value read.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn(SpawnArgs args)
        {
            var elite = args.eliteDef;
            lastElite = elite;
        }
    }
}
