using Galberio.Core.Contracts;
using Galberio.Core.Moves;
using Galberio.Core.Passives;

namespace Galberio.Core.Battle;

/// <summary>What one hit comes to.</summary>
public readonly record struct DamageResult(int Damage, bool Immune, Effectiveness Effectiveness, bool Critical);

/// <summary>The damage of one damaging move, as a pure function of both creatures and the generator.</summary>
public static class DamageCalculator
{
    /// <summary>One hit in this many is critical.</summary>
    public const int CriticalOneIn = 16;

    /// <summary>
    /// The category's attack against the category's defence, both through Effective, scaled by
    /// power and level; then the type chart (skipped by a Typeless move), a critical hit at half
    /// as much again, the attacker's ScaleDamageDealt and the defender's ScaleDamageTaken. A type
    /// the defender is immune to deals nothing and draws nothing; any other hit deals at least 1.
    /// </summary>
    public static Rng Compute(BattleCreature attacker, BattleCreature defender, Move move, Rng rng, out DamageResult result)
    {
        int quarters = move.Typeless ? TypeChart.Plain : TypeChart.Effectiveness(move.Type, defender.Type1, defender.Type2);
        if (!move.Typeless && defender.IsImmuneTo(move.Type)) quarters = 0;
        if (quarters == 0)
        {
            result = new DamageResult(0, true, Effectiveness.Immune, false);
            return rng;
        }

        bool physical = move.Category == MoveCategory.Physical;
        int attack = attacker.Effective(physical ? StatId.Attack : StatId.SpAttack);
        int defence = defender.Effective(physical ? StatId.Defense : StatId.SpDefense);

        int damage = (2 * attacker.Level / 5 + 2) * move.Power * attack / defence / 50 + 2;
        damage = damage * quarters / TypeChart.Plain;

        var next = rng.Range(CriticalOneIn, out int roll);
        bool critical = roll == 0;
        if (critical) damage = damage * 3 / 2;

        foreach (var dealt in attacker.PassivesOf<ScaleDamageDealt>()) damage = damage * dealt.Percent / 100;
        foreach (var taken in defender.PassivesOf<ScaleDamageTaken>()) damage = damage * taken.Percent / 100;

        result = new DamageResult(System.Math.Max(1, damage), false, TypeChart.Step(quarters), critical);
        return next;
    }
}
