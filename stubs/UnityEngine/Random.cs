// Stand-in for UnityEngine.Random: a seedable System.Random (seed 0 until InitState).
namespace UnityEngine
{
    public static class Random
    {
        private static System.Random s_random = new System.Random(0);

        public static void InitState(int seed) => s_random = new System.Random(seed);

        /// <summary>0 to 1, both inclusive.</summary>
        public static float value => (float)(s_random.Next(0, 16777217) / 16777216.0);

        /// <summary>min to max, both inclusive.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        /// <summary>min inclusive, max exclusive; min when max &lt;= min.</summary>
        public static int Range(int minInclusive, int maxExclusive)
            => maxExclusive <= minInclusive ? minInclusive : s_random.Next(minInclusive, maxExclusive);

        public static Vector3 insideUnitSphere
        {
            get
            {
                while (true)
                {
                    var p = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f));
                    if (p.sqrMagnitude <= 1f) return p;
                }
            }
        }
    }
}
