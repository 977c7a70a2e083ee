using System;
using UnityEngine;
using Galberio.Core.Zones;

namespace Galberio.Client.Zone;

/// <summary>
/// The art a zone is painted from: a ground tile, one banked layer per kind of terrain, and
/// the trees, tufts and props stamped over them.
/// </summary>
[CreateAssetMenu(menuName = "Galberio/Zone tileset", fileName = "ZoneTileset")]
public sealed class ZoneTileset : ScriptableObject
{
    public Texture2D GroundSheet;
    public Vector2Int Ground;

    /// <summary>Whether the ground and every layer are authored.</summary>
    public bool IsUsable
    {
        get
        {
            // An empty layer list counts as unauthored, sending the map to flat colours.
            if (GroundSheet == null || Layers == null || Layers.Length == 0)
            {
                return false;
            }
            foreach (Layer layer in Layers)
            {
                if (!layer.IsUsable)
                {
                    return false;
                }
            }
            return true;
        }
    }

    public Texture2D[] Trees = Array.Empty<Texture2D>();
    public Texture2D[] Tufts = Array.Empty<Texture2D>();
    public Texture2D[] Decorations = Array.Empty<Texture2D>();
    public Layer[] Layers = Array.Empty<Layer>();

    /// <summary>One kind of terrain and its sixteen banked tiles, indexed by corner bits.</summary>
    [Serializable]
    public sealed class Layer
    {
        public TileKind Kind;
        public Texture2D Sheet;

        /// <summary>Whether the sheet and all sixteen tiles are authored.</summary>
        public bool IsUsable => Sheet != null && Tiles != null && Tiles.Length == 16;

        /// <summary>
        /// Each entry is the bottom-left pixel of a 16 by 16 tile in Sheet.
        /// </summary>
        public Vector2Int[] Tiles = Array.Empty<Vector2Int>();
    }
}
