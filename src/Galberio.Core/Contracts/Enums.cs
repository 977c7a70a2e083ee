namespace Galberio.Core.Contracts;

// These names travel on the wire as text: renaming a member changes the protocol.

/// <summary>The two sides of a battle; in a hunt the wild creature is B.</summary>
public enum Side { A, B }

public enum BattlePhase { TeamPreview, AwaitingActions, ForcedSwitch, Ended }

public enum EndReason { AllFainted, Forfeit, Timeout, Disconnect, TurnLimit, Caught }

/// <summary>Why the session turned a command away.</summary>
public enum RejectReason { WrongBattle, WrongTurn, WrongPhase, IllegalSlot, IllegalMove, BattleOver }

/// <summary>Why the server turned a connection away.</summary>
public enum DenyReason { BadTicket }

public enum StatusId { Burn, Poison, Paralysis, Sleep, Rime }

public enum StatId { Hp, Attack, Defense, SpAttack, SpDefense, Speed }

/// <summary>The eight types, 0-7 in the order of the attack grid.</summary>
public enum TypeId { Pyre, Tide, Verdant, Stone, Gale, Spark, Umbra, Aether }

public enum MoveCategory { Physical, Special, Status }

public enum MoveTier { Lesser, Middling, Greater }

public enum EffectTarget { Self, Opponent }

/// <summary>How a hit lands, from no damage at all to four times the plain damage.</summary>
public enum Effectiveness { Immune, Resisted, NotVeryEffective, Neutral, SuperEffective, Devastating }

public enum Rarity { Common, Elite }
