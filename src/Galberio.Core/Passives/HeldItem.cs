using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Passives;

// HeldItem — the single item a beast starts a battle holding.
// Mirrors Ability: a beast carries at most one item for a battle, and its
// Effects are the same passive effects an ability uses.
// Two items are equal when their ids are equal.
public sealed record HeldItem(ItemId Id, string Name, IReadOnlyList<PassiveEffect> Effects)
{
    /// <summary>
    /// Compares Id only, so items sharing an id match even with different Name or Effects.
    /// </summary>
    public bool Equals(HeldItem? other) => other is not null && Id.Equals(other.Id);

    /// <summary>
    /// Hashes Id alone so it agrees with Equals.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}
