// Stand-in for the game's elite definition asset.
using UnityEngine;

namespace RoR2
{
    public class EliteDef : ScriptableObject
    {
        public EquipmentDef eliteEquipmentDef;
        public float healthBoostCoefficient = 1f;
        public float damageBoostCoefficient = 1f;
    }
}
