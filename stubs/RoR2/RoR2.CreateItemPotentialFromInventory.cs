// Stand-in for the game's selector that offers the items an inventory holds.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class CreateItemPotentialFromInventory : MonoBehaviour
    {
        // One option per catalogued item the inventory holds, in item index order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public PickupPickerController.Option[] GenerateOptionsFromInventory(Inventory inventory)
        {
            var options = new List<PickupPickerController.Option>();
            for (var item = (ItemIndex)0; ItemCatalog.GetItemDef(item) != null; item++)
            {
                if (inventory.GetItemCountPermanent(item) > 0)
                {
                    options.Add(new PickupPickerController.Option
                    {
                        pickup = new UniquePickup(PickupCatalog.FindPickupIndex(item)),
                        available = true
                    });
                }
            }
            return options.ToArray();
        }
    }
}
