// Stand-in for the trial gong's waiting state: counts the strikes it lets through.
using System.Runtime.CompilerServices;

namespace EntityStates.Interactables.TrialGong
{
    public class GongWaitForInteraction
    {
        // [driver-facing]
        public int strikeCount;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStruck()
        {
            strikeCount++;
        }
    }
}
