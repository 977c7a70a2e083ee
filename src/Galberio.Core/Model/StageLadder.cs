using System;
using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Model
{
    /// <summary>
    /// The guaranteed stage-ladder budgets and the tolerance rule.
    /// </summary>
    public static class StageLadder
    {
        /// <summary>
        /// Inclusive on both sides: a budget of 410 accepts totals from 405 to 415.
        /// </summary>
        public const int Tolerance = 5;

        public const int FirstOfThree = 320;
        public const int SecondOfThree = 410;
        public const int Final = 500;

        /// <summary>A two-Pokémon line's first trainer, and every elite-two line's elites.</summary>
        public const int FirstOfTwo = 410;

        /// <summary>An elite-two line's elites together total this much.</summary>
        public const int EliteTotal = 500;

        /// <summary>
        /// The stat budget an encounter's Pokémon must sit within.
        /// <paramref name="position"/> is the 0-based index within the
        /// line; <paramref name="lineLength"/> is 1, 2 or 3.
        /// </summary>
        public static int Budget(int position, int lineLength, Rarity rarity)
        {
            // Elites always use the final budget, whatever their position or line length.
            if (rarity == Rarity.Elite) return Final;

            // A one-species line has position 0 as its last, so it also gets the final budget.
            bool last = position == lineLength - 1;
            if (last) return Final;

            // Only the first of a three-line gets the lowest budget; the second of three and the
            // first of two both land on 410.
            if (lineLength == 3 && position == 0) return FirstOfThree;
            // lineLength 3, position 1 — or lineLength 2 — is a first
            // Pokémon, its budget is the same either way.
            return lineLength == 3 ? SecondOfThree : FirstOfTwo;
        }

        /// <summary>
        /// True when the species' BST sits within ±5 of the budget for
        /// the encounter it's filling. The budget check and the generator
        /// both lean on this one place.
        /// </summary>
        public static bool Respects(Species species, int position, int lineLength) =>
            Math.Abs(species.BaseStats.Total - Budget(position, lineLength, species.Rarity)) <= Tolerance;

        /// <summary>
        /// Whether a species' exact type combination is unique among
        /// the roster's elites — every roleset must be distinct.
        /// </summary>
        public static bool IsDistinctEnoughForElite(Species species, IEnumerable<Species> roster)
        {
            // Non-elites are never checked, so they always pass.
            if (species.Rarity != Rarity.Elite) return true;

            foreach (Species other in roster)
            {
                // Skipping by id lets the roster include the species itself without it clashing
                // with its own entry.
                if (other.Id.Equals(species.Id)) continue;
                if (other.Rarity != Rarity.Elite) continue;
                // The pair is ordered, so (A, B) and (B, A) count as different combinations.
                if (other.Type1 == species.Type1 && other.Type2 == species.Type2) return false;
            }
            return true;
        }

        /// <summary>All type ids, for brute-force searches over combinations.</summary>
        public static readonly TypeId[] AllTypes = (TypeId[])Enum.GetValues(typeof(TypeId));
    }
}
