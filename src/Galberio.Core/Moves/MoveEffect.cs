using Galberio.Core.Contracts;

namespace Galberio.Core.Moves;

/// <remarks>
/// An open base with five concrete variants.
/// </remarks>
public abstract record MoveEffect;

/// <summary>
/// A move that leaves someone poisoned, paralysed, asleep and so on, with the percent it
/// lands at recorded explicitly.
/// </summary>
public sealed record InflictStatus(StatusId Status, int ChancePercent) : MoveEffect;

/// <summary>
/// A stat stage of the chosen target moves up or down by <paramref name="Delta"/>.
/// </summary>
public sealed record ChangeStatStage(EffectTarget Target, StatId Stat, int Delta, int ChancePercent) : MoveEffect;

/// <summary>
/// Heals a percentage of max HP.
/// </summary>
public sealed record HealPercent(int PercentOfMaxHp) : MoveEffect;

/// <summary>
/// The attacker takes back a fraction of the damage it dealt.
/// </summary>
public sealed record RecoilPercent(int PercentOfDamageDealt) : MoveEffect;

/// <summary>
/// The move strikes <paramref name="MinHits"/>..<paramref name="MaxHits"/> times.
/// </summary>
public sealed record MultiHit(int MinHits, int MaxHits) : MoveEffect;
