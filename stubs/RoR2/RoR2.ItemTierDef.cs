// Stand-in for the game's item tier definition asset.
using UnityEngine;

namespace RoR2
{
    public class ItemTierDef : ScriptableObject
    {
        public Texture bgIconTexture;
    }
}
