using Galberio.Core.Contracts;

namespace Galberio.Core.Model;

/// <summary>A creature's stats at a level, from its species' base stats and its points.</summary>
public static class StatCalculator
{
    /// <summary>
    /// Each stat is (2 x base + points / 4) x level / 100, plus 5; hit points add level + 10
    /// instead of 5.
    /// </summary>
    public static StatBlock ComputeAll(StatBlock baseStats, StatBlock points, int level)
    {
        int Core(StatId stat) => (2 * baseStats[stat] + points[stat] / 4) * level / 100;
        return new StatBlock(
            Core(StatId.Hp) + level + 10,
            Core(StatId.Attack) + 5,
            Core(StatId.Defense) + 5,
            Core(StatId.SpAttack) + 5,
            Core(StatId.SpDefense) + 5,
            Core(StatId.Speed) + 5);
    }
}
