namespace Galberio.Core.Zones;

/// <summary>What a square of a zone is, as the map's legend reads it.</summary>
public enum TileKind { Blocked, Ground, Path, Grass, Water }
