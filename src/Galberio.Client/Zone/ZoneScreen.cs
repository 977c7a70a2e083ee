using System;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Galberio.Core.Battle;
using Galberio.Core.Content;
using Galberio.Core.Zones;

namespace Galberio.Client.Zone;

/// <summary>
/// Renders <see cref="ZoneDefinition"/> as tiles and walks it.
///
/// The map is painted once into a single texture from the tileset, or in flat colours when
/// the tileset is incomplete, and scrolled so the player stays in the middle of the view.
/// Every step the player takes may start a wild encounter.
/// </summary>
public sealed class ZoneScreen : MonoBehaviour
{
    /// <summary>The side of a map tile, in pixels.</summary>
    public const int TileSize = 16;

    [SerializeField] private RawImage map;
    [SerializeField] private RectTransform mapRect;
    [SerializeField] private WildBattle hunt;
    [SerializeField] private ZoneTileset art;
    [SerializeField] private Image player;
    [SerializeField] private WalkerArt walker;

    private ZoneDefinition _zone;
    private Rng _rng;
    private int _x;
    private int _y;
    private float _nextStep;
    private bool _busy;
    private int _facing;
    private int _phase;
    private float _stillAt;

    private const int ViewW = 288;
    private const int ViewH = 192;
    private const int Scale = 2;

    private const int Nudge = 2;

    private void Awake()
    {
        _zone = ZoneSet.Verdmere;
        _rng = Rng.Seed((ulong)DateTime.UtcNow.Ticks);
        // The entry cell is drawn from the same stream the encounters use, so the returned state
        // must replace the old one.
        _rng = _zone.Entry(_rng, out _x, out _y);
        // The map is painted once here; later changes to the zone or tileset are not seen until
        // the screen wakes again.
        map.texture = Paint(_zone, art);
        // Two screen pixels per art pixel, so a 20 by 15 map is 640 by 480 units.
        mapRect.sizeDelta = new Vector2(_zone.Width * TileSize * Scale, _zone.Height * TileSize * Scale);
        Centre();
        Draw(false);

        if (hunt != null)
        {
            hunt.Finished += OnHuntOver;
        }
    }

    private void OnDestroy()
    {
        if (hunt != null)
        {
            hunt.Finished -= OnHuntOver;
        }
    }

    private void Update()
    {
        // While a wild battle runs, neither walking nor the landing frame is updated; OnHuntOver
        // releases it.
        if (_busy || Keyboard.current is null)
        {
            return;
        }

        // Stop the step, but hold the frame for a beat so the feet are seen to land.
        if (Time.time >= _stillAt)
        {
            Draw(false);
        }

        // Steps are rate-limited rather than per frame, so holding a key walks one cell every
        // StepSeconds.
        if (Time.time < _nextStep)
        {
            return;
        }

        int dx = 0, dy = 0;
        // Only one axis moves per step, and the checks run in order up, down, left, right, so
        // holding two keys favours the earlier one.
        if (Keyboard.current.wKey.isPressed || Keyboard.current.upArrowKey.isPressed)
        {
            dy = -1;
        }
        else if (Keyboard.current.sKey.isPressed || Keyboard.current.downArrowKey.isPressed)
        {
            dy = 1;
        }
        else if (Keyboard.current.aKey.isPressed || Keyboard.current.leftArrowKey.isPressed)
        {
            dx = -1;
        }
        else if (Keyboard.current.dKey.isPressed || Keyboard.current.rightArrowKey.isPressed)
        {
            dx = 1;
        }

        if (dx == 0 && dy == 0)
        {
            return;
        }
        _nextStep = Time.time + StepSeconds;
        // Facing index for the walker art: 0 down, 1 left, 2 right, 3 up.
        _facing = dy < 0 ? 3 : dy > 0 ? 0 : dx < 0 ? 1 : 2;

        // A wall or a tree is still a turn: the sprite faces that way before the verdict.
        if (!_zone.Map.IsWalkable(_x + dx, _y + dy))
        {
            Draw(false);
            return;
        }
        _x += dx;
        _y += dy;

        // The walk cycles through frames 1 to 4 of the facing's row; 0 is the idle frame.
        _phase = (_phase + 1) % 4;
        // The walk frame stays up a little past the next step's start, so continuous walking never
        // flashes the idle frame in between.
        _stillAt = Time.time + StepSeconds + 0.084f;
        Draw(true);

        // Centre only after the position changes, so a blocked step does not scroll.
        Centre();

        // The encounter roll happens only on a step that actually moved, and the returned stream
        // state must be kept or rolls would repeat.
        _rng = EncounterRoller.Step(_rng, _zone.Map, _x, _y, _zone.Encounters, out WildEncounter? encounter);
        // Without a battle to hand off to, an encounter is rolled but dropped and walking
        // continues.
        if (encounter is { } found && hunt != null)
        {
            _busy = true;
            hunt.Begin(found);
        }
    }

    /// <summary>The seconds one cell takes.</summary>
    private const float StepSeconds = 0.14f;

    /// <summary>
    /// Puts the walker on screen, in its idle frame or in the next frame of its walk.
    /// </summary>
    private void Draw(bool walking)
    {
        if (player == null || walker == null || !walker.IsUsable)
        {
            return;
        }
        player.sprite = walker.Of(_facing, walking ? 1 + _phase : 0);
        player.enabled = player.sprite != null;
    }

    private void OnHuntOver()
    {
        _busy = false;
        // A short pause after the battle so a key still held does not step off at once.
        _nextStep = Time.time + StepSeconds;
    }

    /// <summary>
    /// Scrolls the map so the player's cell sits in the middle of the view.
    /// </summary>
    private void Centre()
    {
        int px = _x * TileSize + TileSize / 2;
        // Rows are flipped because map row 0 is the top while texture row 0 is the bottom; on a
        // 10-high map cell y 0 sits at pixel row 144 plus 8.
        int py = (_zone.Height - 1 - _y) * TileSize + TileSize / 2;
        // Offsets are in art pixels and then scaled; with the player at pixel 152, the view's 144
        // centre gives a shift of minus 16 units.
        mapRect.anchoredPosition = new Vector2((ViewW / 2 - px) * Scale, (ViewH / 2 - py) * Scale);
    }

    /// <summary>
    /// One flat colour per kind of tile, used when the tileset is missing or incomplete.
    /// </summary>
    private static Color32 Colour(TileKind kind) => kind switch
    {
        TileKind.Path => new Color32(216, 192, 136, 255),
        TileKind.Ground => new Color32(120, 192, 96, 255),
        TileKind.Grass => new Color32(60, 140, 60, 255),
        TileKind.Water => new Color32(88, 136, 208, 255),
        _ => new Color32(28, 80, 44, 255),
    };

    /// <summary>
    /// Draws the cells from the atlases, falling back to one colour a cell until the sheets
    /// and the coordinates are both authored.
    /// </summary>
    private static Texture2D Paint(ZoneDefinition zone, ZoneTileset art)
    {
        int w = zone.Width * TileSize;
        int h = zone.Height * TileSize;
        // Point filtering and no mipmaps keep the pixel art crisp when scaled by two.
        var atlas = new Texture2D(w, h, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        var pixels = new Color32[w * h];

        if (art == null || !art.IsUsable)
        {
            Flat(zone, pixels, w);
        }
        else
        {
            Drawn(zone, art, pixels, w);
        }

        atlas.SetPixels32(pixels);
        atlas.Apply(updateMipmaps: false);
        return atlas;
    }

    private static void Flat(ZoneDefinition zone, Color32[] pixels, int stride)
    {
        for (int y = 0; y < zone.Height; y++)
        {
            // Texture rows count up from the bottom, so map row y lands at Height minus 1 minus y.
            int row = zone.Height - 1 - y;
            for (int x = 0; x < zone.Width; x++)
            {
                Fill(pixels, stride, x * TileSize, row * TileSize, Colour(zone.Map.At(x, y)));
            }
        }
    }

    private static void Drawn(ZoneDefinition zone, ZoneTileset art, Color32[] pixels, int stride)
    {
        // Every sheet is read once up front instead of once per cell.
        var ground = art.GroundSheet.GetPixels32();
        int groundStride = art.GroundSheet.width;
        // The banks are bitmaps in the art's own pixels, sixteen to a sheet, and which one a
        // cell wears is the sign of its corners, so every layer's pixels are read once here.
        var sheets = new Color32[art.Layers.Length][];
        var strides = new int[art.Layers.Length];
        for (int i = 0; i < art.Layers.Length; i++)
        {
            sheets[i] = art.Layers[i].Sheet.GetPixels32();
            strides[i] = art.Layers[i].Sheet.width;
        }

        for (int y = 0; y < zone.Height; y++)
        {
            int row = zone.Height - 1 - y;
            for (int x = 0; x < zone.Width; x++)
            {
                int left = x * TileSize;
                int bottom = row * TileSize;
                // Cells in an isolated two-by-two grove read as grass here, so the tree stamped
                // later stands on grass ground.
                TileKind cell = Kind(zone, x, y);

                // Grass wears the bank of the last layer touching its corners; any other
                // kind wears its own layer's full tile.
                int layer = -1;
                int sign = 0;
                // Later layers win, so a grass cell near both water and path wears whichever of
                // those comes last in Layers.
                if (cell == TileKind.Ground)
                {
                    for (int i = 0; i < art.Layers.Length; i++)
                    {
                        int bit = Corners(zone, x, y, art.Layers[i].Kind);
                        if (bit != 0)
                        {
                            layer = i;
                            sign = bit;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < art.Layers.Length; i++)
                    {
                        if (art.Layers[i].Kind == cell)
                        {
                            layer = i;
                            // Fifteen means all four corner bits set, the bank's fully covered
                            // tile.
                            sign = 15;
                            break;
                        }
                    }
                }

                // Grass with no layer kind around it, and any kind with no layer of its own, falls
                // back to the plain ground tile.
                if (layer < 0)
                {
                    Blit(pixels, stride, left, bottom, ground, groundStride, art.Ground);
                }
                else
                {
                    Blit(pixels, stride, left, bottom, sheets[layer], strides[layer], art.Layers[layer].Tiles[sign]);
                }
            }
        }

        // Order matters: tufts, then trees, then props, each painting over what came before.
        Tufts(zone, art, pixels, stride);
        Trees(zone, art, pixels, stride);
        Decorate(zone, art, pixels, stride);
    }

    /// <summary>
    /// Stamps a tuft on every <see cref="TileKind.Grass"/> cell, picked and jittered by a
    /// couple of pixels from a seed of the zone's own; the jitter is dropped where the cell
    /// is not surrounded by tall grass.
    /// </summary>
    private static void Tufts(ZoneDefinition zone, ZoneTileset art, Color32[] pixels, int stride)
    {
        if (art.Tufts is null || art.Tufts.Length == 0)
        {
            return;
        }
        var bits = new Color32[art.Tufts.Length][];
        var widths = new int[art.Tufts.Length];
        var heights = new int[art.Tufts.Length];
        for (int i = 0; i < art.Tufts.Length; i++)
        {
            bits[i] = art.Tufts[i].GetPixels32();
            widths[i] = art.Tufts[i].width;
            heights[i] = art.Tufts[i].height;
        }
        // Seeded from the zone id, so the same zone always gets the same tufts.
        var rng = Rng.Seed((ulong)(zone.Id.Value + 3) * 13787848793156543929UL);

        for (int y = 0; y < zone.Height; y++)
        {
            int row = zone.Height - 1 - y;
            for (int x = 0; x < zone.Width; x++)
            {
                if (Kind(zone, x, y) != TileKind.Grass)
                {
                    continue;
                }
                rng = rng.Range(bits.Length, out int which);
                // Offsets run 0 to 4 with 16-pixel tiles; minus the 2 below, the tuft moves at
                // most two pixels either way.
                rng = rng.Range(TileSize - 11, out int ox);
                rng = rng.Range(TileSize - 11, out int oy);
                // The offsets are drawn even when dropped, so every tall cell uses the same number
                // of rolls and later cells keep their picks.
                if (!Surrounded(zone, x, y))
                {
                    // Two cancels the minus two below, so an edge tuft sits exactly on its cell.
                    ox = oy = Nudge;
                }
                Stamp(pixels, stride,
                    x * TileSize + ox - Nudge, row * TileSize + oy - Nudge,
                    bits[which], widths[which], heights[which]);
            }
        }
    }

    /// <summary>
    /// Whether every cell around this one, and the cell itself, is tall grass, so its tuft
    /// may be jittered.
    /// </summary>
    private static bool Surrounded(ZoneDefinition zone, int x, int y)
    {
        for (int oy = -1; oy <= 1; oy++)
        {
            for (int ox = -1; ox <= 1; ox++)
            {
                if (Kind(zone, x + ox, y + oy) != TileKind.Grass)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Props on some of the grass cells, seeded from the zone the same way the tufts are, so
    /// the zone looks the same every time it opens.
    /// </summary>
    private static void Decorate(ZoneDefinition zone, ZoneTileset art, Color32[] pixels, int stride)
    {
        if (art.Decorations is null || art.Decorations.Length == 0)
        {
            return;
        }
        var bits = new Color32[art.Decorations.Length][];
        var widths = new int[art.Decorations.Length];
        var heights = new int[art.Decorations.Length];
        for (int i = 0; i < art.Decorations.Length; i++)
        {
            bits[i] = art.Decorations[i].GetPixels32();
            widths[i] = art.Decorations[i].width;
            heights[i] = art.Decorations[i].height;
        }
        var rng = Rng.Seed((ulong)(zone.Id.Value + 1) * 0x9E3779B97F4A7C15UL);

        for (int y = 0; y < zone.Height; y++)
        {
            int row = zone.Height - 1 - y;
            for (int x = 0; x < zone.Width; x++)
            {
                if (Kind(zone, x, y) != TileKind.Ground)
                {
                    continue;
                }
                // Rolls 0 to 99 below DecorationPercent pass, so about 7 in every 100 grass cells
                // get a prop.
                rng = rng.Range(100, out int chance);
                if (chance >= DecorationPercent)
                {
                    continue;
                }
                rng = rng.Range(bits.Length, out int which);
                Stamp(pixels, stride, x * TileSize, row * TileSize, bits[which], widths[which], heights[which]);
            }
        }
    }

    /// <summary>
    /// How often a grass cell gets a prop, in a hundred.
    /// </summary>
    private const int DecorationPercent = 7;

    /// <summary>
    /// One tree per isolated two-by-two grove, centred across its two columns with its base
    /// on the grove's lower row, picked from a seed of the zone's own.
    /// </summary>
    private static void Trees(ZoneDefinition zone, ZoneTileset art, Color32[] pixels, int stride)
    {
        if (art.Trees is null || art.Trees.Length == 0)
        {
            return;
        }
        var bits = new Color32[art.Trees.Length][];
        var widths = new int[art.Trees.Length];
        var heights = new int[art.Trees.Length];
        for (int i = 0; i < art.Trees.Length; i++)
        {
            bits[i] = art.Trees[i].GetPixels32();
            widths[i] = art.Trees[i].width;
            heights[i] = art.Trees[i].height;
        }
        var rng = Rng.Seed((ulong)(zone.Id.Value + 7) * 15111065706836454659UL);

        for (int y = 0; y < zone.Height; y++)
        {
            for (int x = 0; x < zone.Width; x++)
            {
                if (!IsGroveCorner(zone, x, y))
                {
                    continue;
                }
                rng = rng.Range(bits.Length, out int which);
                // Trees are centred over the grove's two tiles, 32 pixels wide; a 48-wide tree
                // starts 8 pixels left of the grove.
                int left = x * TileSize - (widths[which] - 2 * TileSize) / 2;
                // Height minus 2 minus y is the texture row of the grove's lower map row, y plus
                // 1.
                int bottom = (zone.Height - 2 - y) * TileSize;
                Stamp(pixels, stride, left, bottom, bits[which], widths[which], heights[which]);
            }
        }
    }

    /// <summary>
    /// Whether a two-by-two grove starts at this cell, its north-west corner, with no other
    /// grove cell around it.
    /// </summary>
    private static bool IsGroveCorner(ZoneDefinition zone, int x, int y)
    {
        for (int oy = 0; oy < 2; oy++)
        {
            for (int ox = 0; ox < 2; ox++)
            {
                // At, not Kind, is used here, since Kind calls back into grove checks.
                if (At(zone, x + ox, y + oy) != TileKind.Blocked)
                {
                    return false;
                }
            }
        }
        // The 4 by 4 ring around the block must hold no other grove cell, so larger or touching
        // groves get no tree.
        for (int oy = -1; oy <= 2; oy++)
        {
            for (int ox = -1; ox <= 2; ox++)
            {
                bool inside = ox >= 0 && ox <= 1 && oy >= 0 && oy <= 1;
                if (!inside && At(zone, x + ox, y + oy) == TileKind.Blocked)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>Whether this cell lies in one of those isolated two-by-two groves.</summary>
    private static bool Grove(ZoneDefinition zone, int x, int y)
    {
        return IsGroveCorner(zone, x, y) || IsGroveCorner(zone, x - 1, y)
            || IsGroveCorner(zone, x, y - 1) || IsGroveCorner(zone, x - 1, y - 1);
    }

    /// <summary>
    /// Copies a sprite onto the atlas, skipping its mostly transparent pixels and whatever
    /// falls off the atlas' edges.
    /// </summary>
    private static void Stamp(Color32[] pixels, int stride, int left, int bottom, Color32[] sprite, int spriteStride, int spriteHeight)
    {
        // The atlas is assumed a whole number of rows of width stride.
        int rows = pixels.Length / stride;
        for (int y = 0; y < spriteHeight; y++)
        {
            int row = bottom + y;
            if (row < 0 || row >= rows)
            {
                continue;
            }
            int dst = row * stride + left;
            int src = y * spriteStride;
            for (int x = 0; x < spriteStride; x++)
            {
                int col = left + x;
                if (col < 0 || col >= stride)
                {
                    continue;
                }
                var pixel = sprite[src + x];
                // Alpha is thresholded at half, not blended, so semi-transparent edges are either
                // fully drawn or skipped.
                if (pixel.a > 127)
                {
                    pixels[dst + x] = pixel;
                }
            }
        }
    }

    /// <summary>
    /// Which of the cell's four corners touch <paramref name="kind"/>, as the four bits of a
    /// banked layer's tile index.
    /// </summary>
    private static int Corners(ZoneDefinition zone, int x, int y, TileKind kind)
    {
        // Bit 8 is the north-west vertex, 4 north-east, 2 south-west, 1 south-east; all four
        // touching gives 15.
        return (Corner(zone, x, y, kind) ? 8 : 0)
            + (Corner(zone, x + 1, y, kind) ? 4 : 0)
            + (Corner(zone, x, y + 1, kind) ? 2 : 0)
            + (Corner(zone, x + 1, y + 1, kind) ? 1 : 0);
    }

    /// <summary>Whether any of the four cells around the north-west vertex of this cell is of <paramref name="kind"/>.</summary>
    private static bool Corner(ZoneDefinition zone, int vx, int vy, TileKind kind)
    {
        return Kind(zone, vx - 1, vy - 1) == kind
            || Kind(zone, vx, vy - 1) == kind
            || Kind(zone, vx - 1, vy) == kind
            || Kind(zone, vx, vy) == kind;
    }

    private static TileKind Kind(ZoneDefinition zone, int x, int y)
        => Grove(zone, x, y) ? TileKind.Ground : At(zone, x, y);

    /// <summary>
    /// The kind of a cell, reading anything off the grid as a grove.
    /// </summary>
    private static TileKind At(ZoneDefinition zone, int x, int y)
        => zone.Map.InBounds(x, y) ? zone.Map.At(x, y) : TileKind.Blocked;

    /// <summary>
    /// No bounds checks: from and the cell must lie fully inside the sheet and the atlas.
    /// </summary>
    private static void Blit(Color32[] pixels, int stride, int left, int bottom, Color32[] sheet, int sheetStride, Vector2Int from)
    {
        for (int y = 0; y < TileSize; y++)
        {
            int src = (from.y + y) * sheetStride + from.x;
            int dst = (bottom + y) * stride + left;
            for (int x = 0; x < TileSize; x++)
            {
                pixels[dst + x] = sheet[src + x];
            }
        }
    }

    private static void Fill(Color32[] pixels, int stride, int left, int bottom, Color32 colour)
    {
        for (int y = 0; y < TileSize; y++)
        {
            int row = (bottom + y) * stride + left;
            for (int x = 0; x < TileSize; x++)
            {
                pixels[row + x] = colour;
            }
        }
    }
}
