// Stand-in for the game's key item definition asset.
using UnityEngine;

namespace RoR2
{
    public class KeyItemDef : ScriptableObject
    {
        public KeyItemIndex keyItemIndex { get; set; } = KeyItemIndex.None;
    }
}
