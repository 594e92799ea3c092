// Stand-in for the game's drop table: a pool of pickups, drawn with the caller's generator.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class PickupDropTable : ScriptableObject
    {
        // The pool [driver-facing].
        public List<PickupIndex> pickups = new List<PickupIndex>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UniquePickup GeneratePickup(Rng rng)
        {
            if (pickups.Count == 0)
            {
                return new UniquePickup(PickupIndex.none);
            }
            return new UniquePickup(pickups[rng.RangeInt(0, pickups.Count)]);
        }

        // Appends up to count different pool entries in random order.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GenerateDistinctPickupsPreReplacement(List<UniquePickup> dest, int count, Rng rng)
        {
            List<PickupIndex> remaining = pickups.Distinct().ToList();
            for (int i = 0; i < count && remaining.Count > 0; i++)
            {
                int draw = rng.RangeInt(0, remaining.Count);
                dest.Add(new UniquePickup(remaining[draw]));
                remaining.RemoveAt(draw);
            }
        }

        public int GetPickupCount()
        {
            return pickups.Count;
        }
    }
}
