// Stand-in for the game (RoR2.Xoroshiro128Plus): a seeded random number source.
namespace RoR2
{
    public class Xoroshiro128Plus
    {
        private readonly System.Random _random;

        public Xoroshiro128Plus(ulong seed)
        {
            _random = new System.Random((int)(seed ^ (seed >> 32)));
        }

        public ulong Next() => (ulong)_random.NextInt64();

        public int RangeInt(int minInclusive, int maxExclusive) => _random.Next(minInclusive, maxExclusive);
    }
}
