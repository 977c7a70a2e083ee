using Galberio.Core.Contracts;

namespace Galberio.Core.Battle;

/// <summary>
/// How each of the eight types lands on the others, in quarters of the plain damage: 4 is
/// plain, 8 double, 2 half; against two types the two factors multiply.
/// </summary>
public static class TypeChart
{
    public const int Plain = 4;

    // [attacking, defending]: 2 = strong, 1 = weak, 0 = plain.
    private static readonly int[,] Marks =
    {
        //        Pyre Tide Verd Stone Gale Spark Umbra Aeth
        /*Pyre*/ { 1,   1,   2,   1,    0,   0,    0,    0 },
        /*Tide*/ { 2,   1,   1,   2,    0,   0,    0,    0 },
        /*Verd*/ { 1,   2,   1,   2,    1,   0,    0,    0 },
        /*Ston*/ { 2,   0,   1,   0,    2,   2,    0,    0 },
        /*Gale*/ { 0,   0,   2,   1,    0,   1,    0,    0 },
        /*Sprk*/ { 0,   2,   1,   0,    2,   1,    0,    0 },
        /*Umbr*/ { 0,   0,   0,   0,    0,   0,    1,    2 },
        /*Aeth*/ { 0,   0,   0,   0,    0,   0,    2,    1 },
    };

    /// <summary>The factor of one attacking type against one defending type, in quarters.</summary>
    public static int Against(TypeId attacking, TypeId defending) => Marks[(int)attacking, (int)defending] switch
    {
        2 => 2 * Plain,
        1 => Plain / 2,
        _ => Plain,
    };

    /// <summary>The factor against a creature of one or two types, in quarters: 1, 2, 4, 8 or 16.</summary>
    public static int Effectiveness(TypeId attacking, TypeId type1, TypeId? type2)
    {
        int factor = Against(attacking, type1);
        return type2 is { } second ? factor * Against(attacking, second) / Plain : factor;
    }

    /// <summary>The step a factor in quarters reads as.</summary>
    public static Effectiveness Step(int quarters) => quarters switch
    {
        <= 0 => Contracts.Effectiveness.Immune,
        1 => Contracts.Effectiveness.Resisted,
        < Plain => Contracts.Effectiveness.NotVeryEffective,
        Plain => Contracts.Effectiveness.Neutral,
        < 4 * Plain => Contracts.Effectiveness.SuperEffective,
        _ => Contracts.Effectiveness.Devastating,
    };
}
