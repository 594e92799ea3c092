// Stand-in for the game's stage object, whose game-over timer the plug-in resets.
namespace RoR2
{
    public static class Stage
    {
        public static void ResetGameOverTimer(float seconds)
        {
        }
    }
}
