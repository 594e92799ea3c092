// Stand-in for a named prop placed in a scene.
using UnityEngine;

namespace RoR2
{
    public class ScenePropInstance : MonoBehaviour
    {
        public string customPropName;

        public static bool FindPropByCustomName(string name, out ScenePropInstance prop)
        {
            foreach (ScenePropInstance candidate in FindObjectsOfType<ScenePropInstance>())
            {
                if (candidate.customPropName == name)
                {
                    prop = candidate;
                    return true;
                }
            }
            prop = null;
            return false;
        }
    }
}
