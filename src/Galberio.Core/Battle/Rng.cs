using Galberio.Core.Contracts;

namespace Galberio.Core.Battle
{
    /// <summary>
    /// The battle's random number generator as a value.
    ///
    /// xorshift64*: one 64-bit state, no heap, and `record struct` gives equality and a
    /// value-based hash free. Every draw returns the NEXT generator rather than advancing in
    /// place -- that is what makes a `BattleState` serialisable and what lets our tests pin
    /// exact outcomes.
    ///
    /// The ranged draws widen rather than modulo: no loop that could vary between simulations.
    /// </summary>
    public readonly record struct Rng(ulong State)
    {
        // 64-bit golden-ratio constant, used in place of a zero seed.
        private const ulong GoldenGamma = 0x9e3779b97f4a7c15UL;
        // xorshift64* output multiplier.
        private const ulong OutputMultiplier = 2685821657736338717UL;

        /// <summary>A generator from a seed; `0` is replaced by a fixed odd value.</summary>
        public static Rng Seed(ulong seed) => new(seed == 0 ? GoldenGamma : seed);

        /// <summary>The next word of the stream; `value` is the high 32 bits of the
        /// scrambled state.</summary>
        public Rng NextUInt(out uint value)
        {
            // The three shifts run in this fixed order on the previous state. A zero state would
            // stay zero forever, which is why Seed never starts from 0.
            ulong z = State;
            z ^= z >> 12;
            z ^= z << 25;
            z ^= z >> 27;

            // Only the output is multiplied; the stored state stays the plain shifted z. The high
            // half of the product is kept.
            value = (uint)(z * OutputMultiplier >> 32);
            return new Rng(z);
        }

        /// <summary>A value in `[0, exclusiveMax)` by widening.</summary>
        public Rng Range(int exclusiveMax, out int value)
        {
            Rng next = NextUInt(out uint word);
            // Scales the 32-bit word into range: word 2^31 with exclusiveMax 100 gives 50. The
            // long product cannot overflow for a non-negative int maximum.
            value = (int)((long)word * exclusiveMax >>> 32);
            return next;
        }

        /// <summary>A value in `[inclusiveMin, inclusiveMax]`.</summary>
        public Rng Between(int inclusiveMin, int inclusiveMax, out int value)
        {
            Rng next = Range(inclusiveMax - inclusiveMin + 1, out int offset);
            value = inclusiveMin + offset;
            return next;
        }

        /// <summary>`hit` lands with probability `percent` of 100.</summary>
        public Rng Chance(int percent, out bool hit)
        {
            Rng next = Range(100, out int roll);
            // Roll is 0..99, so percent 0 never hits and percent 100 or more always does.
            hit = roll < percent;
            return next;
        }

        /// <summary>Two outcomes, evenly weighted.</summary>
        public Rng CoinFlip(out bool heads)
        {
            Rng next = Range(2, out int roll);
            heads = roll == 0;
            return next;
        }
    }
}
