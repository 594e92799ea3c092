// Stand-in for the game's buff definition asset.
using UnityEngine;

namespace RoR2
{
    public class BuffDef : ScriptableObject
    {
    }
}
