// Stand-in for the game's scene exit: once begun, the exit to its destination is running.
using UnityEngine;

namespace RoR2
{
    public class SceneExitController : MonoBehaviour
    {
        private static SceneExitController running;

        public bool useRunNextStageScene;
        public SceneDef destinationScene;
        public bool doNotIncrementStageNumber;

        // True while a begun exit still exists.
        public static bool isRunning => running;

        public void Begin()
        {
            running = this;
        }
    }
}
