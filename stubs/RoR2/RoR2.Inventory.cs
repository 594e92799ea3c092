// Stand-in for the game's inventory: item stacks per item index and one equipment slot.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class Inventory : MonoBehaviour
    {
        private readonly Dictionary<ItemIndex, int> permanentStacks = new Dictionary<ItemIndex, int>();

        // Items in the order they were first gained.
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();

        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;

        public byte activeEquipmentLocation { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetItemCountPermanent(ItemIndex itemIndex)
        {
            return permanentStacks.TryGetValue(itemIndex, out int count) ? count : 0;
        }

        // No temporary stacks in the stand-in, so this is the permanent count.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetItemCountEffective(ItemIndex itemIndex)
        {
            return GetItemCountPermanent(itemIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveItemPermanent(ItemIndex itemIndex, int count)
        {
            // This stub has no server-only check, unlike the game's inventory, which warns and
            // does nothing when called off the server.
            if (itemIndex == ItemIndex.None || count <= 0)
            {
                return;
            }
            if (!itemAcquisitionOrder.Contains(itemIndex))
            {
                itemAcquisitionOrder.Add(itemIndex);
            }
            permanentStacks[itemIndex] = GetItemCountPermanent(itemIndex) + count;
            HandleInventoryChanged();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveItemPermanent(ItemDef itemDef, int count)
        {
            GiveItemPermanent(itemDef.itemIndex, count);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RemoveItemPermanent(ItemIndex itemIndex, int count)
        {
            int held = GetItemCountPermanent(itemIndex);
            if (held == 0 || count <= 0)
            {
                return;
            }
            if (held <= count)
            {
                permanentStacks.Remove(itemIndex);
                itemAcquisitionOrder.Remove(itemIndex);
            }
            else
            {
                permanentStacks[itemIndex] = held - count;
            }
            HandleInventoryChanged();
        }

        // The game tells its listeners here; the stand-in has none.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleInventoryChanged()
        {
        }

        // No cooldown-changing items in the stand-in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public float CalculateEquipmentCooldownScale()
        {
            return 1f;
        }

        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex, ref byte slot)
        {
            currentEquipmentIndex = newEquipmentIndex;
            activeEquipmentLocation = slot;
        }
    }
}
