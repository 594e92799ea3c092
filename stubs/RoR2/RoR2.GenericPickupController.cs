// Stand-in for the game's world pickup: a pickup lying in the scene that a body can take.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class GenericPickupController : MonoBehaviour
    {
        public struct CreatePickupInfo
        {
            public Vector3 position;
            public Quaternion rotation;
            public GameObject prefabOverride;
            public PickupPickerController.Option[] pickerOptions;
            public int maxOptionCount;

            public UniquePickup pickup { get; set; }

            public PickupIndex pickupIndex => pickup.pickupIndex;
        }

        // The chest that dropped this pickup, or null.
        public ChestBehavior chestGeneratedFrom;

        public UniquePickup pickup { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo)
        {
            // This stub uses only the position and the pickup, while the game instantiates the
            // pickup prefab with the given rotation and spawns it on the network.
            var pickupObject = new GameObject("GenericPickup");
            pickupObject.transform.position = createPickupInfo.position;
            var controller = pickupObject.AddComponent<GenericPickupController>();
            controller.pickup = createPickupInfo.pickup;
            return controller;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }

        // Gives the item to the body, tells the scene's collectors, and is used up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttemptGrant(CharacterBody body)
        {
            var inventory = body ? body.inventory : null;
            if (!inventory)
            {
                return;
            }
            // Only item pickups are granted here; the game also grants equipment and other pickup
            // kinds.
            var itemIndex = pickup.pickupIndex.itemIndex;
            if (itemIndex != ItemIndex.None)
            {
                inventory.GiveItemPermanent(itemIndex, 1);
            }
            foreach (var collector in FindObjectsOfType<CreateItemPotentialFromPickedUpItems>())
            {
                if (collector.gameObject.scene == gameObject.scene)
                {
                    collector.OnPickupPickedUp(body, pickup);
                }
            }
            Destroy(gameObject);
        }
    }
}
