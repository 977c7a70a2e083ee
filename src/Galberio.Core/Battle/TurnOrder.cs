using Galberio.Core.Contracts;
using Galberio.Core.Moves;

namespace Galberio.Core.Battle;

/// <summary>Who acts first in a turn.</summary>
public static class TurnOrder
{
    /// <summary>
    /// An action that is not a move goes before a move; between two moves the higher priority
    /// goes first; then the faster active creature; a tie is drawn from the state's generator,
    /// and the advanced generator is returned.
    /// </summary>
    public static Rng Resolve(BattleState state, BattleAction actionA, BattleAction actionB, IMoveLookup moves, out Side first)
    {
        int rankA = Rank(state.SideA.Active, actionA, moves);
        int rankB = Rank(state.SideB.Active, actionB, moves);
        if (rankA != rankB)
        {
            first = rankA > rankB ? Side.A : Side.B;
            return state.Rng;
        }

        int speedA = state.SideA.Active.Effective(StatId.Speed);
        int speedB = state.SideB.Active.Effective(StatId.Speed);
        if (speedA != speedB)
        {
            first = speedA > speedB ? Side.A : Side.B;
            return state.Rng;
        }

        var next = state.Rng.CoinFlip(out var heads);
        first = heads ? Side.A : Side.B;
        return next;
    }

    /// <summary>A move ranks by its priority; anything else ranks above every move.</summary>
    private static int Rank(BattleCreature active, BattleAction action, IMoveLookup moves)
    {
        if (action is not MoveAction move) return Move.MaxPriority + 1;
        if (active.IsOutOfPp) return moves.Get(BattleEngine.StruggleId).Priority;
        return moves.Get(active.Moves[move.MoveIndex]).Priority;
    }
}
