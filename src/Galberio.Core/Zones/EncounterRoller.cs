using System;
using System.Collections.Generic;
using Galberio.Core.Battle;

namespace Galberio.Core.Zones
{
    /// <summary>
    /// Rolls grass encounters. This reads the zone's data; it does not own it.
    /// </summary>
    public static class EncounterRoller
    {
        /// <summary>
        /// Roll on a single step onto <paramref name="x"/>,<paramref name="y"/>. Returns the
        /// advanced generator, with the encounter in <paramref name="wild"/> if one happens.
        /// </summary>
        public static Rng Step(
            Rng rng,
            ZoneMap map,
            int x,
            int y,
            EncounterTable table,
            out WildEncounter? wild)
        {
            if (map == null)
                throw new ArgumentNullException(nameof(map));
            if (table == null)
                throw new ArgumentNullException(nameof(table));

            wild = null;

            // Off-map or non-grass steps return the generator unadvanced, so they consume no
            // randomness.
            if (!map.InBounds(x, y) || map.At(x, y) != TileKind.Grass)
                return rng;

            // The roll is taken from 0 up to the average step count, so only a roll of 0 triggers;
            // an average of 4 gives one step in four on grass.
            var next = rng.Range(table.StepsPerEncounterAverage, out var roll);
            if (roll != 0)
                return next;

            next = Draw(next, table.Grass, out var encounter);
            wild = encounter;
            return next;
        }

        /// <summary>Pick one entry by weight and a level within its band.</summary>
        public static Rng Draw(Rng rng, IReadOnlyList<EncounterEntry> entries, out WildEncounter wild)
        {
            if (entries == null)
                throw new ArgumentNullException(nameof(entries));

            var total = EncounterTable.TotalWeight(entries);
            if (total <= 0)
                throw new ArgumentException("an encounter table with no weight in it", nameof(entries));

            var next = rng.Range(total, out var roll);

            // Fallback to the last entry; the loop below always breaks earlier when weights sum to
            // the total.
            var chosen = entries[entries.Count - 1];
            foreach (var entry in entries)
            {
                // Subtracting weights walks cumulative bands: weights 3,1 with roll 3 land on the
                // second entry.
                roll -= entry.Weight;
                if (roll < 0)
                {
                    chosen = entry;
                    break;
                }
            }

            // The level comes from the chosen entry's band, drawn after the species.
            next = next.Between(chosen.MinLevel, chosen.MaxLevel, out var level);
            wild = new WildEncounter(chosen.Species, level);
            return next;
        }
    }
}
