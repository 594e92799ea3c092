// Stand-in for the ritual circle's kill state: its cast effect, scene exit prefab and sound.
using RoR2;
using UnityEngine;

namespace EntityStates.CursedBook.RitualCircle
{
    public class Kill
    {
        public static GameObject castEffect = Prefab("RitualCircleCastEffect");
        public static GameObject sceneExitControllerPrefab = ExitPrefab();
        public static string killSoundString = "RitualCircleKill";

        // Like an asset: inactive and kept across scene loads.
        private static GameObject Prefab(string name)
        {
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            Object.DontDestroyOnLoad(prefab);
            return prefab;
        }

        private static GameObject ExitPrefab()
        {
            var prefab = Prefab("RitualCircleSceneExit");
            prefab.AddComponent<SceneExitController>();
            return prefab;
        }
    }
}
