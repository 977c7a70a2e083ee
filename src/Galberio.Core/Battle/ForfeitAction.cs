namespace Galberio.Core.Battle;

/// <summary>
/// For the battle to end in a forfeit rather than with anyone beaten.
/// </summary>
public sealed record ForfeitAction : BattleAction;
