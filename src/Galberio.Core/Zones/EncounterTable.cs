using System;
using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Zones;

/// <summary>
/// One species a zone can throw at you, weighted against the others in its pool. The range is what
/// keeps an early grass zone from being handed a level-30 Rifflet by a player three weeks in.
/// </summary>
public sealed record EncounterEntry(SpeciesId Species, int Weight, int MinLevel, int MaxLevel);

/// <summary>
/// How often a zone throws a wild Pokemon at the player, and from what.
///
/// Two pools, and the grass is the common one. The elite pool is the rarer half of the same zone,
/// for the species you aim at rather than the ones the zone hands out; it is empty until the
/// species datasets extend past what Galberio ships.
/// </summary>
public sealed record EncounterTable(
    int StepsPerEncounterAverage,
    IReadOnlyList<EncounterEntry> Grass,
    IReadOnlyList<EncounterEntry> Elite)
{
    /// <summary>
    /// The elite pool is an empty array rather than null, so code walking or summing it sees zero
    /// entries.
    /// </summary>
    public static EncounterTable GrassOnly(int stepsPerEncounterAverage, IReadOnlyList<EncounterEntry> grass)
        => new(stepsPerEncounterAverage, grass, Array.Empty<EncounterEntry>());

    /// <summary>
    /// An entry's share is its weight over this total: weights 3 and 1 give 4, so the first has
    /// three chances in four. An empty pool totals 0.
    /// </summary>
    public static int TotalWeight(IReadOnlyList<EncounterEntry> entries)
    {
        var total = 0;
        foreach (var entry in entries) total += entry.Weight;
        return total;
    }
}
