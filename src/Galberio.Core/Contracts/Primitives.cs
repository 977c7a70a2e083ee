using System;
using System.Linq;

namespace Galberio.Core.Contracts;

/// <summary>A player's identity.</summary>
public readonly record struct PlayerId(Guid Value);

/// <summary>Identifies a single battle.</summary>
public readonly record struct BattleId(Guid Value);

/// <summary>
/// EV spread or IV spread: six integer values, one per stat.
/// This is an immutable value type; changing a stat produces a new instance.
///
/// This type does not reject negative values; that is left to validators
/// such as <see cref="StatPointRules"/>.
/// </summary>
public readonly record struct StatBlock(int Hp, int Attack, int Defense, int SpAttack, int SpDefense, int Speed)
{
    public int this[StatId stat] => stat switch
    {
        StatId.Hp        => Hp,
        StatId.Attack    => Attack,
        StatId.Defense   => Defense,
        StatId.SpAttack  => SpAttack,
        StatId.SpDefense => SpDefense,
        StatId.Speed     => Speed,
        _ => throw new ArgumentOutOfRangeException(nameof(stat), stat, null),
    };

    public int Total => Hp + Attack + Defense + SpAttack + SpDefense + Speed;

    public StatBlock With(StatId stat, int value) => stat switch
    {
        StatId.Hp        => this with { Hp        = value },
        StatId.Attack    => this with { Attack    = value },
        StatId.Defense   => this with { Defense   = value },
        StatId.SpAttack  => this with { SpAttack  = value },
        StatId.SpDefense => this with { SpDefense = value },
        StatId.Speed     => this with { Speed     = value },
        _ => throw new ArgumentOutOfRangeException(nameof(stat), stat, null),
    };

    /// <summary>
    /// All six stats are zero.
    /// </summary>
    public static StatBlock Zero => default;
}

/// <summary>
/// A "budget" validator for stat distribution — used to verify that a spread
/// doesn't exceed a given total, and that no single stat is negative or exceeds
/// the per-stat maximum.
///
/// Callers supply the budget; <see cref="Default"/> uses 510 total and 252 per stat.
/// </summary>
public sealed record StatPointRules(int TotalBudget, int MaxPerStat)
{
    public static readonly StatPointRules Default = new(510, 252);

    /// <summary>
    /// IsValid indexes every enum member, so a new StatId added without a case in the indexer makes
    /// IsValid throw.
    /// </summary>
    public static readonly StatId[] AllStats = (StatId[])Enum.GetValues(typeof(StatId));

    /// <summary>
    /// The per-stat check is needed on top of the total, because negative values lower Total; for
    /// example, a stat of -100 would pass the budget check alone.
    /// </summary>
    public bool IsValid(StatBlock points) =>
        points.Total <= TotalBudget &&
        AllStats.All(stat => points[stat] >= 0 && points[stat] <= MaxPerStat);

    /// <summary>
    /// This goes negative when over budget; for example, 252 + 252 + 10 = 514 gives -4.
    /// </summary>
    public int Remaining(StatBlock points) => TotalBudget - points.Total;
}
