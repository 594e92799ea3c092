// Stand-in for the game's scene catalog: the scenes the plug-in names, found by name.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public static class SceneCatalog
    {
        /// <summary>
        /// This name is the only one known here, and every other name gives null, whereas the
        /// game's catalog holds every scene.
        /// </summary>
        private static readonly string[] sceneNames = { "ultima" };
        private static readonly Dictionary<string, SceneDef> sceneDefs = new Dictionary<string, SceneDef>();

        public static SceneDef FindSceneDef(string name)
        {
            if (System.Array.IndexOf(sceneNames, name) < 0)
            {
                return null;
            }
            if (!sceneDefs.TryGetValue(name, out SceneDef def) || !def)
            {
                def = ScriptableObject.CreateInstance<SceneDef>();
                def.name = name;
                def.cachedName = name;
                sceneDefs[name] = def;
            }
            return def;
        }
    }
}
