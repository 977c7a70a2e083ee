/*
 * Battle events as records: every kind derives from BattleEvent, so each carries its battle and a
 * Sequence number, and a mixed list of kinds can be put in order by Sequence alone. The server
 * sends them to clients inside a Happened message.
 */
namespace Galberio.Core.Contracts;

/// <summary>Something that happened in a battle, numbered in the order it happened.</summary>
public abstract record BattleEvent(BattleId Battle, int Sequence);

public sealed record TurnBegan(BattleId Battle, int Sequence, int Turn) : BattleEvent(Battle, Sequence);

public sealed record CreatureSwitched(BattleId Battle, int Sequence, Side Side, int SlotIndex) : BattleEvent(Battle, Sequence);

public sealed record MoveUsed(BattleId Battle, int Sequence, Side Side, MoveId Move) : BattleEvent(Battle, Sequence);

public sealed record TurnTimedOut(BattleId Battle, int Sequence, Side Side, int TimeoutCount) : BattleEvent(Battle, Sequence);

public sealed record SealThrown(BattleId Battle, int Sequence, Side Thrower, SealId Seal, int Shakes, bool Caught) : BattleEvent(Battle, Sequence);

public sealed record BattleEnded(BattleId Battle, int Sequence, Side Winner, EndReason Reason) : BattleEvent(Battle, Sequence);
