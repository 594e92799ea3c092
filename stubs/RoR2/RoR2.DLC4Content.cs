// Stand-in for the game's fourth expansion content: the buff and key item the plug-in names.
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Each definition is a new instance with only a name, and key index 0.
    /// </summary>
    public static class DLC4Content
    {
        public static class Buffs
        {
            public static BuffDef DisableDefenses = Make("DisableDefenses");

            private static BuffDef Make(string name)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                return def;
            }
        }

        public static class KeyItems
        {
            public static KeyItemDef CursedBook = Make("CursedBook", (KeyItemIndex)0);

            private static KeyItemDef Make(string name, KeyItemIndex index)
            {
                KeyItemDef def = ScriptableObject.CreateInstance<KeyItemDef>();
                def.name = name;
                def.keyItemIndex = index;
                return def;
            }
        }
    }
}
