// Stand-in for the game's second expansion content: the buff the plug-in names.
using UnityEngine;

namespace RoR2
{
    public static class DLC2Content
    {
        public static class Buffs
        {
            public static BuffDef SoulSurge = Make("SoulSurge");

            private static BuffDef Make(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                return def;
            }
        }
    }
}
