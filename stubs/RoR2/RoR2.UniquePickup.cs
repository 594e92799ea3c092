// Stand-in for the game's pickup value: a pickup index plus per-drop flags.
namespace RoR2
{
    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool ignoreArtifactBasedPickupReplacements;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            ignoreArtifactBasedPickupReplacements = false;
        }

        public bool isValid => !pickupIndex.Equals(PickupIndex.none);
    }
}
