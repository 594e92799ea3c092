// Stand-in for the game's pickup droplet: each droplet is a scene object holding what it will drop.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PickupDropletController : MonoBehaviour
    {
        public GenericPickupController.CreatePickupInfo createPickupInfo;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity)
        {
            // Velocity is ignored, and the droplet never lands in this stub; the game launches it
            // with that velocity and creates the pickup where it lands.
            pickupInfo.position = position;
            var droplet = new GameObject("PickupDroplet");
            droplet.transform.position = position;
            PickupDropletController controller = droplet.AddComponent<PickupDropletController>();
            controller.createPickupInfo = pickupInfo;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void CreatePickupDroplet(UniquePickup pickup, Vector3 position, Vector3 velocity)
        {
            var pickupInfo = new GenericPickupController.CreatePickupInfo
            {
                pickup = pickup,
                rotation = Quaternion.identity
            };
            CreatePickupDroplet(pickupInfo, position, velocity);
        }
    }
}
