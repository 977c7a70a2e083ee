using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Galberio.Core.Battle;
using Galberio.Core.Contracts;

namespace Galberio.Core.Zones;

/// <summary>
/// A place you can be: its rungs, its cap, where a traveller lands, and the wild Pokemon that live
/// in it.
/// </summary>
public sealed record ZoneDefinition(
    ZoneId Id,
    string Name,
    int Tier,
    int RequiredPlayerLevel,
    int Capacity,
    ZoneMap Map,
    int SpawnX,
    int SpawnY,
    EncounterTable Encounters)
{
    /// <summary>
    /// Built from the legend, so the picture in the data file is the zone a player walks: the `@`
    /// is where they appear and every other character is read by <see cref="ZoneMap.Parse"/>.
    /// </summary>
    public static ZoneDefinition FromAscii(
        ZoneId id,
        string name,
        int tier,
        int requiredPlayerLevel,
        int capacity,
        string ascii,
        EncounterTable encounters)
    {
        var map = ZoneMap.Parse(ascii, out var x, out var y);
        // Parse already ensures exactly one spawn inside the grid; this also rejects one on a
        // square the movement rules refuse.
        if (!map.IsWalkable(x, y))
            throw new ArgumentException($"the spawn of {name} is not a square you can stand on", nameof(ascii));
        return new ZoneDefinition(id, name, tier, requiredPlayerLevel, capacity, map, x, y, encounters);
    }

    public int Width => Map.Width;

    public int Height => Map.Height;

    /// <summary>
    /// Ground squares as flat indices y * Width + x, built on the first Entry call for a map and
    /// reused after. Kept beside the records, so equality, hashing and `with` copies don't see it.
    /// </summary>
    private static readonly ConditionalWeakTable<ZoneMap, IReadOnlyList<int>> _entries = new();

    /// <summary>
    /// Where a traveller without a square of their own is put down: one of the zone's ground
    /// squares, picked at random.
    ///
    /// The spawn is the fallback, for a zone that has no such square.
    /// </summary>
    public Rng Entry(Rng rng, out int x, out int y)
    {
        var entries = _entries.GetValue(Map, _ => GroundSquares());
        // With no Ground squares, the spawn is used and the Rng comes back unchanged, so no draw
        // is spent.
        if (entries.Count == 0)
        {
            x = SpawnX;
            y = SpawnY;
            return rng;
        }
        // The returned Rng is the advanced state, and callers must keep it for the next draw.
        var next = rng.Range(entries.Count, out var i);
        var square = entries[i];
        // With Width 10, index 37 gives x 7 and y 3.
        x = square % Width;
        y = square / Width;
        return next;
    }

    private IReadOnlyList<int> GroundSquares()
    {
        // Only Ground counts here, not Path or Grass. Row-major order means one map always gives
        // the same list, so one Rng state always picks one square.
        var squares = new List<int>();
        for (var y = 0; y < Height; y++)
            for (var x = 0; x < Width; x++)
                if (Map.At(x, y) == TileKind.Ground) squares.Add(y * Width + x);
        return squares;
    }
}
