namespace Galberio.Core.Battle;

/// <summary>What one side does with its turn, once the session has checked it.</summary>
public abstract record BattleAction;

/// <summary>Use the active creature's move in this slot.</summary>
public sealed record MoveAction(int MoveIndex) : BattleAction;

/// <summary>Send in the team member in this slot.</summary>
public sealed record SwitchAction(int SlotIndex) : BattleAction;
