using System.Collections.Generic;
using Galberio.Core.Battle;
using Galberio.Core.Contracts;
using Galberio.Core.Moves;

namespace Galberio.Wire;

/// <summary>
/// One creature as serialized to a frontend. Status is null when
/// healthy. Moves is present only for the receiving player's own
/// creatures; PP rides along with each MoveView.
/// </summary>
public sealed record BattleCreatureView(
    string Name,
    int Species,
    int Level,
    TypeId Type1,
    TypeId? Type2,
    int MaxHp,
    int CurrentHp,
    StatusId? Status,
    IReadOnlyList<MoveView>? Moves)
{
    /// <summary>
    /// The serializable snapshot of one creature.
    /// </summary>
    public static BattleCreatureView Of(BattleCreature c, bool own, IMoveLookup moves) =>
        new(
            c.Name,
            c.Species.Value,
            c.Level,
            c.Type1,
            c.Type2,
            c.MaxHp,
            c.CurrentHp,
            c.Status,
            own ? Equipped(c, moves) : null);

    /// <summary>
    /// An own creature with no moves yields an empty list, not null.
    /// </summary>
    private static IReadOnlyList<MoveView> Equipped(BattleCreature c, IMoveLookup lookup)
    {
        var list = new List<MoveView>(c.Moves.Count);
        for (var s = 0; s < c.Moves.Count; s++)
        {
            // MovePp is read by slot, in step with Moves, so it needs at least as many entries.
            // Remaining PP comes from the creature, maximum from the move's definition.
            list.Add(new MoveView(c.Moves[s].Value, c.MovePp[s], lookup.Get(c.Moves[s]).Pp));
        }

        return list;
    }
}
