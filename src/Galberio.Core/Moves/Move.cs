using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Moves;

/// <summary>
/// An immutable move definition. Two moves are equal when their <see cref="Id"/> is equal.
/// </summary>
public sealed record Move(MoveId Id, string Name, TypeId Type, MoveCategory Category, int Power, int Accuracy, int Pp, int Priority, IReadOnlyList<MoveEffect>? Effects = null, bool Typeless = false, bool SelfFaintsOnHit = false)
{
    /// <summary>A move written with no effects has an empty list, never null.</summary>
    public IReadOnlyList<MoveEffect> Effects { get; init; } = Effects ?? [];

    /// <summary>
    /// An accuracy of 0 marks a move for which CanMiss is false, not a zero hit chance, so 0..100
    /// is valid.
    /// </summary>
    public const int NeverMisses = 0;
    public const int MinPriority = -1;
    public const int MaxPriority = 2;

    public bool IsDamaging => Category != MoveCategory.Status;
    public bool CanMiss => Accuracy != NeverMisses;

    /// <summary>
    /// The reasons this move cannot be authored. Empty means the move is sound.
    /// </summary>
    public IEnumerable<string> Validate()
    {
        // Validate is an iterator: no check runs until the result is enumerated, and one move may
        // yield several problems.
        if (string.IsNullOrWhiteSpace(Name))
            yield return $"{Id}: name is empty.";
        if (Category == MoveCategory.Status && Power != 0)
            yield return $"{Name}: a Status move must have zero power, has {Power}.";
        if (IsDamaging && Power <= 0)
            yield return $"{Name}: a damaging move needs positive power, has {Power}.";
        if (Accuracy < 0 || Accuracy > 100)
            yield return $"{Name}: accuracy {Accuracy} is outside 0..100.";
        if (Pp <= 0)
            yield return $"{Name}: PP must be positive, is {Pp}.";
        if (Priority is < MinPriority or > MaxPriority)
            yield return $"{Name}: priority {Priority} is outside {MinPriority}..{MaxPriority}.";

        foreach (MoveEffect effect in Effects)
            foreach (string problem in ValidateEffect(Name, effect))
                yield return problem;
    }

    /// <summary>
    /// Equality and hashing use only Id, so same-Id moves with different data compare equal; keep
    /// both in step.
    /// </summary>
    public bool Equals(Move? other) => other is not null && Id.Equals(other.Id);

    public override int GetHashCode() => Id.GetHashCode();

    /// <summary>
    /// Effect data is checked here rather than trusted: a 1..100 chance, a real stage change
    /// on a staged stat, and a sane hit range.
    /// </summary>
    static IEnumerable<string> ValidateEffect(string move, MoveEffect effect)
    {
        switch (effect)
        {
            case InflictStatus e:
                if (e.ChancePercent is < 1 or > 100)
                    yield return $"{move}: status chance {e.ChancePercent} is outside 1..100.";
                break;
            // Checks chain with else, so each effect reports only its first problem: a 0% chance
            // hides a zero Delta.
            case ChangeStatStage e:
                if (e.ChancePercent is < 1 or > 100)
                    yield return $"{move}: stage chance {e.ChancePercent} is outside 1..100.";
                else if (e.Delta == 0)
                    yield return $"{move}: a stage change of zero does nothing.";
                else if (e.Stat == StatId.Hp)
                    yield return $"{move}: Hp has no stages.";
                break;
            case HealPercent e:
                if (e.PercentOfMaxHp is < 1 or > 100)
                    yield return $"{move}: heal {e.PercentOfMaxHp}% is outside 1..100.";
                break;
            case MultiHit e:
                // Equal bounds are allowed; 2..2 is a fixed two hits.
                if (e.MinHits < 1 || e.MaxHits < e.MinHits)
                    yield return $"{move}: hit range {e.MinHits}..{e.MaxHits} is not sane.";
                break;
        }
    }
}
