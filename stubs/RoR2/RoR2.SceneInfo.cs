// Stand-in for the game's per-scene info object.
using UnityEngine;

namespace RoR2
{
    public class SceneInfo : MonoBehaviour
    {
        private static SceneInfo current;

        public static SceneInfo instance => current ? current : null;

        public bool countsAsStage { get; set; } = true;

        public SceneDef sceneDef { get; set; }

        private void OnEnable()
        {
            current = this;
        }

        private void OnDisable()
        {
            if (current == this)
            {
                current = null;
            }
        }
    }
}
