// Stand-in for the game's scene definition asset.
using UnityEngine;

namespace RoR2
{
    public class SceneDef : ScriptableObject
    {
        public string cachedName;
        public SceneType sceneType;
    }
}
