// Stand-in for the game's skill family asset: the variants one skill slot may take.
using UnityEngine;

namespace RoR2
{
    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants;

        public struct Variant
        {
            public SkillDef skillDef;
        }
    }
}
