// Stand-in for the Hallowed Cauldron's state that grants a Hex: one drop table roll per SpawnHex.
using System.Runtime.CompilerServices;
using RoR2;

namespace EntityStates.HallowedCauldron
{
    public class GrantHexes
    {
        public PickupDropTable dropTable;
        public Rng rng;
        // The last pickup rolled [driver-facing].
        public UniquePickup spawnedPickup;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnHex()
        {
            spawnedPickup = dropTable.GeneratePickup(rng);
        }
    }
}
