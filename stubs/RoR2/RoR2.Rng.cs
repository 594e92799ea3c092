// Stand-in for the game's seeded random generator (one class serves every RNG use).
namespace RoR2
{
    public class Rng
    {
        private ulong state;

        public Rng(ulong seed)
        {
            state = seed;
        }

        // A value in [0, 1); each read advances the generator.
        public float nextNormalizedFloat => (Next() >> 40) / 16777216f;

        // A value in [min, max); min when the range is empty.
        public int RangeInt(int min, int max)
        {
            return max <= min ? min : min + (int)(Next() % (ulong)((long)max - min));
        }

        // SplitMix64.
        private ulong Next()
        {
            ulong z = state += 0x9E3779B97F4A7C15UL;
            z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
            z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
            return z ^ (z >> 31);
        }
    }
}
