/*
 * Holds a battle as immutable records: each side is a team with an active slot, and the state adds
 * turn, Rng, phase, winner and a sequence counter. Changes return new copies via with;
 * WithCreature swaps a side's active creature, and SwitchTo resets the outgoing one before moving
 * the index.
 */
using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Contracts;

namespace Galberio.Core.Battle;

public sealed record BattleSide(IReadOnlyList<BattleCreature> Team, int ActiveIndex, int TimeoutCount)
{
    public const int TeamSize = 3;

    public BattleSide(IReadOnlyList<BattleCreature> team, int activeIndex = 0) : this(team, activeIndex, 0) { }

    public BattleCreature Active => Team[ActiveIndex];
    /// <summary>
    /// All returns true on an empty team, so a side with no creatures counts as lost.
    /// </summary>
    public bool HasLost => Team.All(c => c.IsFainted);

    /// <summary>
    /// With three creatures and ActiveIndex 0, slot 2 passes if it has not fainted, while slot 0
    /// and slot 3 fail.
    /// </summary>
    public bool CanSwitchTo(int slot) => slot >= 0 && slot < Team.Count && slot != ActiveIndex && !Team[slot].IsFainted;
    public BattleSide WithActive(BattleCreature creature) => this with
    {
        Team = Team.Select((c, i) => i == ActiveIndex ? creature : c).ToArray(),
    };

    /// <summary>
    /// WithActive runs while ActiveIndex still names the outgoing creature, so the reset lands on
    /// it rather than on the incoming one.
    /// </summary>
    public BattleSide SwitchTo(int slot) => WithActive(Active.ResetOnSwitch()) with { ActiveIndex = slot };
}

/// <summary>The wild opponent of a hunt battle.</summary>
public sealed record WildOpponent(Side Side, int CatchRate);

public sealed record BattleState(
    BattleId Id,
    BattleSide SideA,
    BattleSide SideB,
    int Turn,
    Rng Rng,
    BattlePhase Phase,
    Side? Winner,
    EndReason? Reason,
    int NextSequence,
    WildOpponent? Wild = null)                       // null ⇒ a PvP battle
{
    public BattleSide this[Side side] => side == Side.A ? SideA : SideB;
    public static Side Other(Side side) => side == Side.A ? Side.B : Side.A;
    public bool IsOver => Phase == BattlePhase.Ended;
    public bool IsHunt => Wild is not null;

    public BattleState With(Side side, BattleSide value) => side == Side.A ? this with { SideA = value } : this with { SideB = value };
    public BattleState WithCreature(Side side, BattleCreature creature) => With(side, this[side].WithActive(creature));

    public static BattleState Start(BattleId id, BattleSide a, BattleSide b, ulong seed) =>
        new(id, a, b, 0, Rng.Seed(seed), BattlePhase.TeamPreview, null, null, 0);
    /// <summary>
    /// The wild opponent is always side B, the second side passed in.
    /// </summary>
    public static BattleState StartWild(BattleId id, BattleSide yours, BattleSide wild, int catchRate, ulong seed) =>
        Start(id, yours, wild, seed) with { Wild = new WildOpponent(Side.B, catchRate) };
}
