using Galberio.Core.Contracts;
using Galberio.Core.Zones;

namespace Galberio.Core.Content;

/// <summary>The zones the game ships, each drawn in the map's legend.</summary>
public static class ZoneSet
{
    /// <summary>The first meadow: grass to hunt in, a pond, a path, and a lone grove.</summary>
    public static readonly ZoneDefinition Verdmere = ZoneDefinition.FromAscii(
        new ZoneId(1), "Verdmere", tier: 1, requiredPlayerLevel: 1, capacity: 50,
        """
        ####################
        #..................#
        #.@..,,,,,,....~~~.#
        #....,,,,,,....~~~.#
        #..##.,,,,.....~~~.#
        #..##..........~~~.#
        #.......+++++......#
        #+++++++++..++++++.#
        #.......+.......,,.#
        #.,,,,..+..###..,,.#
        #.,,,,..+..###.....#
        #.,,,,..+..........#
        #....~~~+......,,,.#
        #....~~~...........#
        ####################
        """,
        EncounterTable.GrassOnly(8,
        [
            new EncounterEntry(new SpeciesId(37), 3, 2, 4),
            new EncounterEntry(new SpeciesId(21), 2, 2, 4),
            new EncounterEntry(new SpeciesId(39), 1, 3, 5),
        ]));
}
