using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Model;

/// <summary>
/// A creature a player owns.
/// </summary>
public sealed record Creature(
    CreatureId Id,
    SpeciesId Species,
    int Level,
    int Experience,
    StatBlock Points,
    AbilityId Ability,
    IReadOnlyList<MoveId> Moves,
    ItemId? HeldItem,
    int CurrentHp,
    StatusId? Status,
    VariantId? Variant,
    Provenance Provenance)
{
    /// <summary>A fainted creature contributes nothing to a team.</summary>
    public bool IsFainted => CurrentHp <= 0;

    /// <summary>Two creatures are the same creature when their ids match.</summary>
    public bool Equals(Creature? other) => other is not null && Id.Equals(other.Id);

    /// <summary>
    /// Hashing only the id keeps this in step with Equals, so a copy with changed level, HP or
    /// moves still finds the same entry in sets and dictionaries.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}
