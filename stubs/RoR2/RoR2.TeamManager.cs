// Stand-in for the game's team manager, which adjusts prices.
using System.Runtime.CompilerServices;

namespace RoR2
{
    public static class TeamManager
    {
        // No price change in the stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int AdjustCostForLongstandingSolitude(int cost)
        {
            return cost;
        }
    }
}
