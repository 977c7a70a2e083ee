/*
 * Builds each battle event record with the battle's id and a sequence number, and hands back a
 * state whose counter has moved on by one. Every factory goes through Stamp, so as long as each
 * call gets the latest state, consecutive events carry consecutive numbers with no gaps or
 * repeats.
 */
using Galberio.Core.Contracts;

namespace Galberio.Core.Battle;

/// <summary>
/// Makes one event a call, stamped with the state's battle id and its next sequence number, and
/// hands back through <c>next</c> the state with that number spent.
/// </summary>
public static class Emit
{
    /// <summary>
    /// The state passed in is left as it is; with NextSequence 7, the event gets 7 and next holds
    /// 8.
    /// </summary>
    private static int Stamp(BattleState state, out BattleState next)
    {
        next = state with { NextSequence = state.NextSequence + 1 };
        return state.NextSequence;
    }

    /// <summary>
    /// The same variable can be passed as both state and next, as the effects code does: state is a
    /// separate parameter, so writing next does not change the state being read.
    /// </summary>
    public static TurnBegan TurnBegan(BattleState state, int turn, ref BattleState next)
        => new(state.Id, Stamp(state, out next), turn);

    public static CreatureSwitched CreatureSwitched(BattleState state, Side side, int slot, ref BattleState next)
        => new(state.Id, Stamp(state, out next), side, slot);

    public static MoveUsed MoveUsed(BattleState state, Side side, MoveId move, ref BattleState next)
        => new(state.Id, Stamp(state, out next), side, move);

    public static MoveMissed MoveMissed(BattleState state, Side side, MoveId move, ref BattleState next)
        => new(state.Id, Stamp(state, out next), side, move);

    public static DamageDealt DamageDealt(BattleState state, Side target, int amount, Effectiveness effectiveness, bool critical, ref BattleState next)
        => new(state.Id, Stamp(state, out next), target, amount, effectiveness, critical);

    public static HealingApplied HealingApplied(BattleState state, Side target, int amount, ref BattleState next)
        => new(state.Id, Stamp(state, out next), target, amount);

    public static StatusApplied StatusApplied(BattleState state, Side target, StatusId status, ref BattleState next)
        => new(state.Id, Stamp(state, out next), target, status);

    public static StatusCleared StatusCleared(BattleState state, Side target, StatusId status, ref BattleState next)
        => new(state.Id, Stamp(state, out next), target, status);

    public static StatStageChanged StatStageChanged(BattleState state, Side target, StatId stat, int delta, ref BattleState next)
        => new(state.Id, Stamp(state, out next), target, stat, delta);

    public static CreatureFainted CreatureFainted(BattleState state, Side side, int slot, ref BattleState next)
        => new(state.Id, Stamp(state, out next), side, slot);

    public static TurnTimedOut TurnTimedOut(BattleState state, Side side, int count, ref BattleState next)
        => new(state.Id, Stamp(state, out next), side, count);

    public static SealThrown SealThrown(BattleState state, Side thrower, SealId seal, int shakes, bool caught, ref BattleState next)
        => new(state.Id, Stamp(state, out next), thrower, seal, shakes, caught);

    public static BattleEnded BattleEnded(BattleState state, Side winner, EndReason reason, ref BattleState next)
        => new(state.Id, Stamp(state, out next), winner, reason);
}
