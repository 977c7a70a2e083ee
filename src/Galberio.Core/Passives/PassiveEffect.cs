using Galberio.Core.Contracts;

namespace Galberio.Core.Passives;

// PassiveEffect — one pseudo-code clause of an ability's passive, or of an item
// (FORMULAS §6, §5; SYNERGY §3).
// Passives are data (FORMULAS §29): the six clauses the roster uses are each
// a small record, and abilities are lists of them.
public abstract record PassiveEffect;

// ON ENTER BATTLE: "when enters, lowers foe stat by N" (FORMULAS §6).
public sealed record OnEnterLowerFoeStat(StatId Stat, int Stages) : PassiveEffect;

// END OF TURN: "heals N% max HP" (FORMULAS §6; SYNERGY §3).
public sealed record EndOfTurnHeal(int PercentOfMaxHp) : PassiveEffect;

// END OF TURN: "raises own stat by N stages" (FORMULAS §6).
public sealed record EndOfTurnRaiseOwnStat(StatId Stat, int Stages) : PassiveEffect;

// DAMAGE DEALT: "+N% total damage, M% recoil to attacker" (FORMULAS §6; SYNERGY
// §3). Recoil defaults to none.
public sealed record ScaleDamageDealt(int Percent, int RecoilPercent = 0) : PassiveEffect;

// DAMAGE TAKEN: a flat percentage scale on incoming damage only (SYNERGY §3).
public sealed record ScaleDamageTaken(int Percent) : PassiveEffect;

// DAMAGE TAKEN: ignores all damage of the given type (SYNERGY §3).
public sealed record ImmuneToType(TypeId Type) : PassiveEffect;
