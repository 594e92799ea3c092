// Stand-in for the game's pickup picker: holds the options on offer and grants a chosen one.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PickupPickerController : MonoBehaviour
    {
        public struct Option
        {
            public UniquePickup pickup;
            public bool available;

            public PickupIndex pickupIndex => pickup.pickupIndex;
        }

        public Option[] options = new Option[0];

        // Who opened the picker last.
        public Interactor activator;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOptionsServer(Option[] newOptions)
        {
            SetOptionsInternal(newOptions);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetOptionsInternal(Option[] newOptions)
        {
            options = newOptions;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractionBegin(Interactor interactor)
        {
            activator = interactor;
        }

        // Gives the pickup's item to the inventory.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptGrantPickupDirectly(UniquePickup pickup, Inventory inventory)
        {
            ItemIndex itemIndex = pickup.pickupIndex.itemIndex;
            if (inventory && itemIndex != ItemIndex.None)
            {
                inventory.GiveItemPermanent(itemIndex, 1);
            }
        }
    }
}
