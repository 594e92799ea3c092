// Stand-in for the game's stage object, which holds the game-over timer.
using System.Collections.Generic;

namespace RoR2
{
    public static class Stage
    {
        // Every value the game-over timer was reset to [driver-facing].
        public static readonly List<float> gameOverTimerResets = new List<float>();

        public static void ResetGameOverTimer(float seconds)
        {
            gameOverTimerResets.Add(seconds);
        }
    }
}
