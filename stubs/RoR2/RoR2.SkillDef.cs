// Stand-in for the game's skill definition asset.
using UnityEngine;

namespace RoR2
{
    public class SkillDef : ScriptableObject
    {
    }
}
