using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Passives;

// Ability — the passive trait every beast has.
//   - A beast carries exactly one ability for its whole life.
//   - Abilities are data: a list of passive effects.
//   - Two abilities are equal when their ids are equal.
public sealed record Ability(AbilityId Id, string Name, IReadOnlyList<PassiveEffect> Effects)
{
    /// <summary>
    /// Only Id counts; default record equality would also compare Name and the Effects list by
    /// reference.
    /// </summary>
    public bool Equals(Ability? other) => other is not null && Id.Equals(other.Id);

    /// <summary>
    /// Hashes Id alone so it agrees with Equals.
    /// </summary>
    public override int GetHashCode() => Id.GetHashCode();
}
