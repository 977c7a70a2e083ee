/*
 * Declares sealed, immutable battle event records, each passing its battle id and sequence number
 * to BattleEvent and adding the side, amount or id that describes one outcome.
 */
namespace Galberio.Core.Contracts;

public sealed record MoveMissed(BattleId Battle, int Sequence, Side Side, MoveId Move) : BattleEvent(Battle, Sequence);

/// <summary>
/// Carries the effectiveness and critical flag alongside the amount, so a consumer can report both
/// without recomputing them.
/// </summary>
public sealed record DamageDealt(BattleId Battle, int Sequence, Side Target, int Amount, Effectiveness Effectiveness, bool Critical) : BattleEvent(Battle, Sequence);

public sealed record HealingApplied(BattleId Battle, int Sequence, Side Target, int Amount) : BattleEvent(Battle, Sequence);

public sealed record StatusApplied(BattleId Battle, int Sequence, Side Target, StatusId Status) : BattleEvent(Battle, Sequence);

public sealed record StatusCleared(BattleId Battle, int Sequence, Side Target, StatusId Status) : BattleEvent(Battle, Sequence);

public sealed record StatStageChanged(BattleId Battle, int Sequence, Side Target, StatId Stat, int Delta) : BattleEvent(Battle, Sequence);

/// <summary>
/// Names the fainted creature by side plus slot index, where the other events name only a side.
/// </summary>
public sealed record CreatureFainted(BattleId Battle, int Sequence, Side Side, int SlotIndex) : BattleEvent(Battle, Sequence);
