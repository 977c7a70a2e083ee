using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Model;

/// <summary>A team as a player writes it: the party in order, the leader first.</summary>
public sealed record TeamSheet(IReadOnlyList<SheetEntry> Party);

/// <summary>One member of a written team: species, moves, points and an optional held item.</summary>
public sealed record SheetEntry(SpeciesId Species, IReadOnlyList<MoveId> Moves, StatBlock Points, ItemId? Item);
