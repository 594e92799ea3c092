// Stand-in for the game's handler that picks an exit when a character dies.
using System.Runtime.CompilerServices;

namespace RoR2
{
    public static class ReaperSceneExitManager
    {
        // Deaths handled [driver-facing].
        public static int handledDeaths;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void HandleCharacterDeath(DamageReport damageReport)
        {
            handledDeaths++;
        }
    }
}
