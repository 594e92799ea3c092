// Stand-in for the orb that flies an item to an inventory and grants it on arrival.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2.Orbs
{
    public class ItemTransferOrb
    {
        public struct DispatchArgs
        {
            public Vector3 origin;
            public Inventory inventoryToGrantTo;
            public ItemIndex itemIndex;
            public int permanentCount;
            public float travelDuration;
            public bool isPickup;
            public Action<ItemTransferOrb> onArrivalBehavior;
        }

        private static readonly List<ItemTransferOrb> inFlight = new List<ItemTransferOrb>();

        public Inventory inventoryToGrantTo;
        public ItemIndex itemIndex;
        public int permanentCount;
        public float arrivalTime;
        public Action<ItemTransferOrb> onArrivalBehavior;

        public static ItemTransferOrb DispatchItemTransferOrb(DispatchArgs args)
        {
            var orb = new ItemTransferOrb
            {
                inventoryToGrantTo = args.inventoryToGrantTo,
                itemIndex = args.itemIndex,
                permanentCount = args.permanentCount,
                arrivalTime = Time.fixedTime + args.travelDuration,
                onArrivalBehavior = args.onArrivalBehavior ?? DefaultOnArrivalBehavior
            };
            inFlight.Add(orb);
            return orb;
        }

        public static void DefaultOnArrivalBehavior(ItemTransferOrb orb)
        {
            if (orb.inventoryToGrantTo)
            {
                orb.inventoryToGrantTo.GiveItemPermanent(orb.itemIndex, orb.permanentCount);
            }
        }

        // The orbs' flight step (the game's orb manager) [driver-facing]: every orb whose travel
        // time has passed arrives, once.
        public static void UpdateOrbs()
        {
            foreach (ItemTransferOrb orb in inFlight.ToArray())
            {
                if (Time.fixedTime >= orb.arrivalTime)
                {
                    inFlight.Remove(orb);
                    orb.onArrivalBehavior(orb);
                }
            }
        }
    }
}
