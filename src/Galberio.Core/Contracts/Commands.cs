namespace Galberio.Core.Contracts;

/// <summary>What a player asks of a battle, for the turn it was meant for.</summary>
public abstract record BattleCommand(BattleId Battle, int Turn);

public sealed record ChooseLead(BattleId Battle, int Turn, int SlotIndex) : BattleCommand(Battle, Turn);

public sealed record UseMove(BattleId Battle, int Turn, int MoveIndex) : BattleCommand(Battle, Turn);

public sealed record SwitchTo(BattleId Battle, int Turn, int SlotIndex) : BattleCommand(Battle, Turn);

public sealed record Forfeit(BattleId Battle, int Turn) : BattleCommand(Battle, Turn);
