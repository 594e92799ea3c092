// Stand-in for the game's purchasable interactable and its item-taken effect.
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public class PurchaseInteraction : MonoBehaviour
    {
        public struct ItemTakenOrb
        {
        }

        // Every item-taken orb created [driver-facing].
        public static readonly List<ItemTakenOrb> itemTakenOrbs = new List<ItemTakenOrb>();

        public CostType costType;

        public static void CreateItemTakenOrb(Vector3 effectOrigin, GameObject targetObject, ItemIndex itemIndex)
        {
            itemTakenOrbs.Add(new ItemTakenOrb());
        }
    }
}
