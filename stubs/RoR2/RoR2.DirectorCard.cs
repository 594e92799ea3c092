// Stand-in for the game's director card: one spawn card the director may choose.
using System.Runtime.CompilerServices;

namespace RoR2
{
    public class DirectorCard
    {
        public SpawnCard spawnCard;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsAvailable()
        {
            return spawnCard;
        }
    }
}
