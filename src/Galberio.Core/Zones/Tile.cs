namespace Galberio.Core.Zones
{
    /// <summary>
    /// Questions the core asks about a tile, so no other logic has to know which kinds
    /// can be walked on.
    /// </summary>
    public static class Tile
    {
        /// <summary>
        /// Grass counts as walkable, so encounters only arise on tiles a step can reach.
        /// </summary>
        public static bool IsWalkable(TileKind kind)
        {
            return kind == TileKind.Ground || kind == TileKind.Path || kind == TileKind.Grass;
        }
    }
}
