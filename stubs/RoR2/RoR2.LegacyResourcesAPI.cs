// Stand-in for the game's loader of assets by resource path: holds the one effect prefab the plug-in loads.
using UnityEngine;

namespace RoR2
{
    public static class LegacyResourcesAPI
    {
        private const string ReviveEffectPath = "Prefabs/Effects/HippoRezEffect";
        private static GameObject reviveEffect;

        // Null for any other path or type.
        public static T Load<T>(string path) where T : Object
        {
            if (path != ReviveEffectPath || typeof(T) != typeof(GameObject))
            {
                return null;
            }
            if (!reviveEffect)
            {
                reviveEffect = new GameObject("HippoRezEffect");
                reviveEffect.SetActive(false);
                Object.DontDestroyOnLoad(reviveEffect);
            }
            return reviveEffect as T;
        }
    }
}
