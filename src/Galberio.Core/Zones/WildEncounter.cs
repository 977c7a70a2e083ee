using Galberio.Core.Contracts;

namespace Galberio.Core.Zones;

/// <summary>One wild Pokemon that the dice handed the player.</summary>
public readonly record struct WildEncounter(SpeciesId Species, int Level);
