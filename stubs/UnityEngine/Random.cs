// Stand-in for the engine's random numbers: one seeded generator; InitState reseeds it.
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random generator = new(1);

        public static float value => (float)generator.NextDouble();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return maxExclusive > minInclusive ? generator.Next(minInclusive, maxExclusive) : minInclusive;
        }

        public static void InitState(int seed) => generator = new System.Random(seed);
    }
}
