using Galberio.Core.Contracts;

namespace Galberio.Core.Passives;

// PassiveEffect — one pseudo-code clause of an ability's passive, or of an item.
// Passives are data: the six clauses the roster uses are each
// a small record, and abilities are lists of them.
public abstract record PassiveEffect;

// ON ENTER BATTLE: "when enters, lowers foe stat by N".
public sealed record OnEnterLowerFoeStat(StatId Stat, int Stages) : PassiveEffect;

// END OF TURN: "heals N% max HP".
public sealed record EndOfTurnHeal(int PercentOfMaxHp) : PassiveEffect;

// END OF TURN: "raises own stat by N stages".
public sealed record EndOfTurnRaiseOwnStat(StatId Stat, int Stages) : PassiveEffect;

// DAMAGE DEALT: "+N% total damage, M% recoil to attacker". Recoil defaults to none.
public sealed record ScaleDamageDealt(int Percent, int RecoilPercent = 0) : PassiveEffect;

// DAMAGE TAKEN: a flat percentage scale on incoming damage only.
public sealed record ScaleDamageTaken(int Percent) : PassiveEffect;

// DAMAGE TAKEN: ignores all damage of the given type.
public sealed record ImmuneToType(TypeId Type) : PassiveEffect;
