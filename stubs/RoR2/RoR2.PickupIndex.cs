// Stand-in for the game's pickup index: a position in the pickup catalog, compared by value.
using System;

namespace RoR2
{
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);

        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value < 0 ? -1 : value;
        }

        public ItemIndex itemIndex => PickupCatalog.GetPickupDef(this)?.itemIndex ?? ItemIndex.None;

        public bool Equals(PickupIndex other) => value == other.value;

        public override bool Equals(object obj) => obj is PickupIndex other && Equals(other);

        public override int GetHashCode() => value;

        public static bool operator ==(PickupIndex a, PickupIndex b) => a.value == b.value;

        public static bool operator !=(PickupIndex a, PickupIndex b) => a.value != b.value;

        public override string ToString() => PickupCatalog.GetPickupDef(this)?.internalName ?? "None";
    }
}
