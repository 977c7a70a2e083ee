using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Galberio.Core.Zones;

/// <summary>
/// One zone's surface: a fixed-size grid, held as one flat array and not an array of rows.
///
/// It is read once from its text and never written back, so the picture a player walks is the
/// picture someone can edit without rebuilding anything.
/// </summary>
public sealed record ZoneMap
{
    /// <summary>
    /// Row-major: square (x, y) sits at y * Width + x, as in At and Parse.
    /// </summary>
    private readonly TileKind[] _tiles;

    /// <summary>One character to one square. Untouched by the movement code: these are what the
    /// file says, and the reader decides what they mean.</summary>
    private const char Blocked = '#';
    private const char Ground  = '.';
    private const char Path    = '+';
    private const char Grass   = ',';
    private const char Water   = '~';
    private const char Spawn   = '@';

    private ZoneMap(int width, int height, TileKind[] tiles)
    {
        Width = width;
        Height = height;
        _tiles = tiles;
    }

    public int Width { get; }

    public int Height { get; }

    public IReadOnlyList<TileKind> Tiles => _tiles;

    public bool InBounds(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

    public TileKind At(int x, int y)
    {
        if (!InBounds(x, y))
            throw new ArgumentOutOfRangeException(nameof(x), $"({x},{y}) is outside {Width}x{Height}");
        return _tiles[y * Width + x];
    }

    public bool IsWalkable(int x, int y) => InBounds(x, y) && Tile.IsWalkable(At(x, y));

    /// <summary>
    /// Read a map out of the text that holds it, one row per line; blank lines are skipped.
    ///
    /// The spawn is the <c>@</c>, and reading fails without one or with more than one.
    /// </summary>
    public static ZoneMap Parse(string ascii, out int spawnX, out int spawnY)
    {
        if (ascii is null) throw new ArgumentNullException(nameof(ascii));
        var rows = new List<string>();
        foreach (var line in ascii.Split('\n'))
        {
            // Stripping '\r' reads CRLF text. Stripping spaces at both ends lets the art be
            // indented, so a space is never a square.
            var row = line.Trim('\r', ' ');
            if (row.Length > 0) rows.Add(row);
        }
        if (rows.Count == 0) throw new ArgumentException("the map is empty", nameof(ascii));

        // The first kept row sets the width, and every other row must match it exactly.
        var width = rows[0].Length;
        var height = rows.Count;
        var tiles = new TileKind[width * height];
        // -1 means no spawn seen yet, which the checks below rely on.
        spawnX = -1;
        spawnY = -1;

        for (var y = 0; y < height; y++)
        {
            var row = rows[y];
            if (row.Length != width)
                throw new ArgumentException(
                    $"row {y} is {row.Length} squares wide, row 0 is {width}", nameof(ascii));
            for (var x = 0; x < width; x++)
            {
                var c = row[x];
                if (c == Spawn)
                {
                    if (spawnX >= 0)
                        throw new ArgumentException(
                            $"a second spawn at ({x},{y}); there is already one at ({spawnX},{spawnY})",
                            nameof(ascii));
                    spawnX = x;
                    spawnY = y;
                }
                // The spawn square is stored as Ground, so nothing in the tiles records it.
                tiles[y * width + x] = Read(c, x, y);
            }
        }

        if (spawnX < 0)
            throw new ArgumentException($"no '{Spawn}': the map marks no spawn", nameof(ascii));
        return new ZoneMap(width, height, tiles);
    }

    /// <summary>
    /// An unknown character fails the whole map and reports its position.
    /// </summary>
    private static TileKind Read(char c, int x, int y) => c switch
    {
        Blocked => TileKind.Blocked,
        Ground  => TileKind.Ground,
        Path    => TileKind.Path,
        Grass   => TileKind.Grass,
        Water   => TileKind.Water,
        Spawn   => TileKind.Ground, // the square under the spawn is ground
        _ => throw new ArgumentException($"'{c}' at ({x},{y}) is not in the legend"),
    };

    /// <summary>
    /// Two maps are equal only when they are the same object, never by content. The hash is the
    /// identity hash to match.
    /// </summary>
    public bool Equals(ZoneMap? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
}
