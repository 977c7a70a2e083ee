/*
 * Typed ids that compare by value: each wraps one int, or a Guid for a creature, in its own
 * readonly record struct, so an id of one kind cannot be passed where another kind is expected.
 */
using System;

namespace Galberio.Core.Contracts;

public readonly record struct MoveId(int Value);

public readonly record struct SpeciesId(int Value);

public readonly record struct AbilityId(int Value);

public readonly record struct ItemId(int Value);

public readonly record struct SealId(int Value);

public readonly record struct BerryId(int Value);

public readonly record struct ZoneId(int Value);

public readonly record struct VariantId(int Value);

/// <summary>One creature, for its whole life.</summary>
public readonly record struct CreatureId(Guid Value);
