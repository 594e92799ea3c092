// Stand-in for the game's equipment definition asset.
using UnityEngine;

namespace RoR2
{
    public class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; set; } = EquipmentIndex.None;
    }
}
