using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Model;

/// <summary>
/// A species's place in its evolution line; <see cref="Position"/> is an index
/// into a line of <see cref="LineLength"/> species.
/// </summary>
public readonly record struct LinePosition(Species Species, int Position, int LineLength)
{
    /// <summary>
    /// Positions are zero-based, so in a line of 3 species only position 2 is final, and Evolves is
    /// false only there.
    /// </summary>
    public bool IsFinal => Position == LineLength - 1;
    public bool Evolves => !IsFinal;
}

public readonly record struct LearnEntry(int Level, MoveId Move);

/// <summary>
/// How a creature evolves: into another species, from a minimum level.
/// </summary>
public readonly record struct EvolutionRule(SpeciesId Into, int MinLevel);

/// <summary>One kind of creature: its types, base stats, the moves it learns, and what it becomes.</summary>
public sealed record Species(
    SpeciesId Id,
    string Name,
    TypeId Type1,
    TypeId? Type2,
    StatBlock BaseStats,
    IReadOnlyList<LearnEntry> Learnset,
    EvolutionRule? EvolvesTo,
    int CatchRate,
    Rarity Rarity);
