/*
 * Tests the battle rules directly, with no server or scene involved. BattleSession wraps a
 * BattleEngine and a BattleState: it accepts or rejects each side's commands and produces numbered
 * events. BattleEngine, TurnOrder, DamageCalculator and EffectResolver are also called on their
 * own. Sides are built from roster species using suggested points at level 50. Fixed seeds make
 * every random roll repeat from run to run, so the outcomes asserted here stay the same. Every
 * state and Rng is a value that the calls return updated rather than change in place, which is why
 * each step reassigns or compares them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Battle;
using Galberio.Core.Content;
using Galberio.Core.Contracts;
using Galberio.Core.Moves;
using Galberio.Core.Passives;
using Xunit;

namespace Galberio.Tests;

public class BattleTests
{
    /// <summary>
    /// One engine is shared by all tests, and MoveLookup.Instance resolves move ids to moves.
    /// </summary>
    private static readonly BattleEngine Engine = new(MoveLookup.Instance);

    /// <summary>
    /// Species are placed in the order given, so the first id is the lead in slot 0.
    /// </summary>
    private static BattleSide Team(params int[] species) =>
        Loadout.Side(species.Select(id => Roster.Get(new SpeciesId(id))).ToList(), Roster.SuggestedPoints, MoveLookup.Instance, 50);

    /// <summary>
    /// Seed 7 by default makes the battle below play out the same way on every run.
    /// </summary>
    private static BattleSession NewSession(ulong seed = 7) =>
        new(Engine, BattleState.Start(new BattleId(Guid.NewGuid()), Team(1, 2, 3), Team(37, 38, 40), seed));

    /// <summary>
    /// Submit checks the id and turn stamped on a command, so Lead reads both from the session's
    /// current state.
    /// </summary>
    private static BattleCommand Lead(BattleSession s, int slot = 0) => new ChooseLead(s.State.Id, s.State.Turn, slot);

    [Fact]
    public void A_session_runs_from_leads_through_forced_switches_to_an_end()
    {
        var session = NewSession();
        Assert.True(session.Submit(Side.A, Lead(session)).Accepted);
        // A's lead alone starts nothing. Only the second lead's events contain TurnBegan for turn
        // 1.
        var leads = session.Submit(Side.B, Lead(session));
        Assert.Contains(leads.Events, e => e is TurnBegan { Turn: 1 });
        Assert.Equal(BattlePhase.AwaitingActions, session.Phase);

        bool forced = false;
        // The guard of 500 rounds stops the loop if the battle never ends. The assertions after it
        // then fail.
        for (int guard = 0; guard < 500 && !session.IsOver; guard++)
        {
            foreach (var side in new[] { Side.A, Side.B })
            {
                // IsWaitingOn skips a side that has already acted or is not being asked. During a
                // forced switch, for example, only the side that lost its creature is asked.
                if (!session.IsWaitingOn(side)) continue;
                var state = session.State;
                BattleCommand command;
                if (state.Phase == BattlePhase.ForcedSwitch)
                {
                    forced = true;
                    // This picks the first of the three slots the side is allowed to switch to.
                    command = new SwitchTo(state.Id, state.Turn, Enumerable.Range(0, 3).First(state[side].CanSwitchTo));
                }
                else
                {
                    // This picks the first of the four move slots the active creature can still
                    // use.
                    command = new UseMove(state.Id, state.Turn, Enumerable.Range(0, 4).First(state[side].Active.CanUse));
                }
                Assert.True(session.Submit(side, command).Accepted);
            }
        }

        Assert.True(session.IsOver);
        Assert.True(forced);
        var all = session.EventsAfter(-1);
        // Sequence numbers must run from 0 up to count minus 1 with no gaps.
        Assert.Equal(Enumerable.Range(0, all.Count), all.Select(e => e.Sequence));
        var end = Assert.IsType<BattleEnded>(all[^1]);
        Assert.Equal(EndReason.AllFainted, end.Reason);
        Assert.True(session.State[BattleState.Other(end.Winner)].HasLost);
        // EventsAfter(n) returns events whose sequence is above n, so EventsAfter(2) drops the
        // first three and EventsAfter(-1) returns all of them.
        Assert.Equal(all.Skip(3), session.EventsAfter(2));
    }

    [Fact]
    public void Commands_are_refused_for_the_wrong_battle_turn_phase_slot_move_and_after_the_end()
    {
        var s = NewSession();
        var id = s.State.Id;
        // A foreign battle id is refused as WrongBattle, turn 3 at turn 0 as WrongTurn, and a move
        // during lead choice as WrongPhase.
        Assert.Equal(RejectReason.WrongBattle, s.Submit(Side.A, new ChooseLead(new BattleId(Guid.NewGuid()), 0, 0)).Rejected);
        Assert.Equal(RejectReason.WrongTurn, s.Submit(Side.A, new ChooseLead(id, 3, 0)).Rejected);
        Assert.Equal(RejectReason.WrongPhase, s.Submit(Side.A, new UseMove(id, 0, 0)).Rejected);
        // Slot 3 is outside 0 to 2 for a team of three.
        Assert.Equal(RejectReason.IllegalSlot, s.Submit(Side.A, new ChooseLead(id, 0, 3)).Rejected);
        s.Submit(Side.A, Lead(s));
        s.Submit(Side.B, Lead(s));
        // Move slot 4 is outside 0 to 3.
        Assert.Equal(RejectReason.IllegalMove, s.Submit(Side.A, new UseMove(id, 1, 4)).Rejected);
        // Slot 0 holds the creature already active, so switching to it is refused.
        Assert.Equal(RejectReason.IllegalSlot, s.Submit(Side.A, new SwitchTo(id, 1, 0)).Rejected);
        Assert.Equal(RejectReason.WrongPhase, s.Submit(Side.A, new ChooseLead(id, 1, 0)).Rejected);
        // A forfeit by B produces exactly one event, a BattleEnded that names A the winner.
        var forfeit = s.Submit(Side.B, new Forfeit(id, 1));
        Assert.Equal(new BattleEnded(id, forfeit.Events[0].Sequence, Side.A, EndReason.Forfeit), forfeit.Events.Single());
        Assert.Equal(RejectReason.BattleOver, s.Submit(Side.A, new UseMove(id, 1, 0)).Rejected);
        // Once the battle is over, a disconnect is refused too.
        Assert.Equal(RejectReason.BattleOver, s.Disconnected(Side.A).Rejected);
    }

    [Fact]
    public void The_third_timeout_loses_a_late_command_is_refused_and_a_disconnect_ends_the_battle()
    {
        // Raising HP to 5000 keeps both creatures standing through every turn of the timeout loop.
        static BattleSide Tough(BattleSide side) => side with
        {
            Team = side.Team.Select(c => c with { Stats = c.Stats with { Hp = 5000 }, CurrentHp = 5000 }).ToArray(),
        };
        var s = new BattleSession(Engine, BattleState.Start(new BattleId(Guid.NewGuid()), Tough(Team(1)), Tough(Team(37)), 7));
        // Timeouts during lead choice are accepted and move the battle on to AwaitingActions, but
        // they do not count toward A's total.
        Assert.True(s.Timeout(Side.A).Accepted);
        Assert.True(s.Timeout(Side.B).Accepted);
        Assert.Equal(BattlePhase.AwaitingActions, s.Phase);
        Assert.Equal(0, s.TimeoutsOf(Side.A));

        for (int i = 1; i <= 3; i++)
        {
            var result = s.Timeout(Side.A);
            // Each TurnTimedOut carries A's running count, which here runs 1, 2, 3.
            Assert.Equal(new TurnTimedOut(s.State.Id, result.Events[0].Sequence, Side.A, i), result.Events[0]);
            // Once A has timed out for the turn, the session no longer waits on A, so a late move
            // from A is refused as WrongPhase.
            if (i == 1) Assert.Equal(RejectReason.WrongPhase, s.Submit(Side.A, new UseMove(s.State.Id, s.State.Turn, 0)).Rejected);
            // B acts to finish turns 1 and 2. The third timeout ends the battle before B's turn is
            // needed.
            if (i < 3) Assert.True(s.Submit(Side.B, new UseMove(s.State.Id, s.State.Turn, 0)).Accepted);
        }
        Assert.Equal((EndReason.Timeout, Side.B), (s.State.Reason.Value, s.State.Winner.Value));

        var other = NewSession();
        other.Submit(Side.A, Lead(other));
        // A disconnect during lead choice ends the battle at once, and the other side wins.
        var gone = other.Disconnected(Side.A);
        Assert.Equal(EndReason.Disconnect, Assert.IsType<BattleEnded>(gone.Events.Single()).Reason);
        Assert.Equal(Side.B, other.State.Winner);
    }

    [Fact]
    public void The_turn_limit_ends_the_battle_by_tiebreak()
    {
        var state = Engine.ChooseLeads(BattleState.Start(new BattleId(Guid.NewGuid()), Team(3), Team(3, 40), 5), 0, 0, out _);
        // Setting the turn to MaxTurns makes the next resolved turn the last one allowed.
        state = state with { Turn = BattleEngine.MaxTurns };
        var ended = Engine.ResolveTurn(state, new MoveAction(3), new MoveAction(3), out var events);
        Assert.Equal(EndReason.TurnLimit, ended.Reason);
        Assert.Equal(Side.B, ended.Winner); // more creatures standing
    }

    [Fact]
    public void Turn_order_puts_switches_first_then_priority_then_speed()
    {
        var state = Engine.ChooseLeads(BattleState.Start(new BattleId(Guid.NewGuid()), Team(2, 1), Team(37, 38), 1), 0, 0, out _);
        // Galewhisk (A) is faster than Rifflet (B).
        TurnOrder.Resolve(state, new MoveAction(0), new MoveAction(0), MoveLookup.Instance, out var first);
        Assert.Equal(Side.A, first);
        // A switch goes before a move, even when the switching side's creature is slower.
        TurnOrder.Resolve(state, new MoveAction(0), new SwitchAction(1), MoveLookup.Instance, out first);
        Assert.Equal(Side.B, first);
        // Rifflet's Snapstrike has priority +1.
        TurnOrder.Resolve(state, new MoveAction(0), new MoveAction(2), MoveLookup.Instance, out first);
        Assert.Equal(Side.B, first);
        // Copying A's stats onto B makes the speeds equal. The tie is then broken by a random
        // draw, so Resolve returns an Rng advanced past the state's own.
        var tied = state.WithCreature(Side.B, state.SideB.Active with { Stats = state.SideA.Active.Stats });
        var rng = TurnOrder.Resolve(tied, new MoveAction(0), new MoveAction(0), MoveLookup.Instance, out _);
        Assert.NotEqual(tied.Rng, rng);
    }

    [Fact]
    public void Damage_follows_types_immunity_passives_and_criticals()
    {
        // Clearing Cindrake's passives keeps its own abilities from changing the damage numbers.
        var cindrake = Team(1).Active with { Passives = [] };
        var sprig = Loadout.Side([Roster.Get(new SpeciesId(21))], Roster.SuggestedPoints, MoveLookup.Instance, 50).Active;
        var rifflet = Team(37).Active;
        var fang = MoveSet.Get(MoveSet.Cinderfang);

        // Each comparison uses seed 3, so the random parts of the damage roll are the same and
        // only types and passives differ.
        DamageCalculator.Compute(cindrake, sprig, fang, Rng.Seed(3), out var strong);
        DamageCalculator.Compute(cindrake, rifflet, fang, Rng.Seed(3), out var weak);
        Assert.Equal(Effectiveness.SuperEffective, strong.Effectiveness);
        Assert.Equal(Effectiveness.NotVeryEffective, weak.Effectiveness);
        Assert.Equal(Effectiveness.Resisted, TypeChart.Step(TypeChart.Effectiveness(TypeId.Pyre, TypeId.Tide, TypeId.Stone)));
        Assert.Equal(16, TypeChart.Effectiveness(TypeId.Stone, TypeId.Pyre, TypeId.Gale));

        var untethered = sprig with { Passives = [new ImmuneToType(TypeId.Pyre)] };
        // Against an immunity, damage is 0 and the returned Rng equals the seed, so no random roll
        // is used.
        var same = DamageCalculator.Compute(cindrake, untethered, fang, Rng.Seed(3), out var none);
        Assert.Equal((0, true, Effectiveness.Immune), (none.Damage, none.Immune, none.Effectiveness));
        Assert.Equal(Rng.Seed(3), same);
        // A typeless move ignores both the type chart and the type immunity.
        DamageCalculator.Compute(cindrake, untethered, fang with { Typeless = true }, Rng.Seed(3), out var typeless);
        Assert.Equal(Effectiveness.Neutral, typeless.Effectiveness);

        // The passives scale damage by percent: 200 gives exactly double and 50 gives exactly
        // half, using integer division.
        DamageCalculator.Compute(cindrake with { Passives = [new ScaleDamageDealt(200)] }, sprig, fang, Rng.Seed(3), out var doubled);
        DamageCalculator.Compute(cindrake, sprig with { Passives = [new ScaleDamageTaken(50)] }, fang, Rng.Seed(3), out var halved);
        Assert.Equal(strong.Damage * 2, doubled.Damage);
        Assert.Equal(strong.Damage / 2, halved.Damage);

        // 200 seeds are tried to find at least one critical hit whose damage equals the first
        // plain hit's damage times 3 / 2 in integer division.
        var results = Enumerable.Range(1, 200).Select(seed =>
        {
            DamageCalculator.Compute(cindrake, rifflet, fang, Rng.Seed((ulong)seed), out var r);
            return r;
        }).ToList();
        var plain = results.First(r => !r.Critical).Damage;
        Assert.Contains(results, r => r.Critical && r.Damage == plain * 3 / 2);
    }

    [Fact]
    public void Effects_apply_status_stages_and_healing_and_recoil_comes_only_from_ApplyRecoil()
    {
        var state = Engine.ChooseLeads(BattleState.Start(new BattleId(Guid.NewGuid()), Team(40), Team(37), 9), 0, 0, out _);
        var log = new List<BattleEvent>();

        // A chance of 100 makes the status always land.
        EffectResolver.Apply(state, Side.A, new InflictStatus(StatusId.Sleep, 100), state.Rng, log, out var slept);
        Assert.Equal(StatusId.Sleep, slept.SideB.Active.Status);
        Assert.InRange(slept.SideB.Active.SleepTurnsRemaining, 2, 4);
        Assert.IsType<StatusApplied>(log.Single());
        // Exactly one event was logged, so the next sequence number moved on by one.
        Assert.Equal(state.NextSequence + 1, slept.NextSequence);

        // With a null argument, ImmuneToStatus is expected to block Burn as well.
        var pure = state.WithCreature(Side.B, state.SideB.Active with { Passives = [new ImmuneToStatus(null)] });
        EffectResolver.Apply(pure, Side.A, new InflictStatus(StatusId.Burn, 100), pure.Rng, log, out var spared);
        Assert.Null(spared.SideB.Active.Status);

        EffectResolver.Apply(state, Side.A, new ChangeStatStage(EffectTarget.Opponent, StatId.Defense, -2, 100), state.Rng, log, out var lowered);
        Assert.Equal(-2, lowered.SideB.Active.Stages.Defense);
        // With Attack already at stage 6, a +1 changes nothing and logs no event.
        var pinned = state.WithCreature(Side.A, state.SideA.Active with { Stages = new StageBlock(6, 0, 0, 0, 0) });
        int before = log.Count;
        EffectResolver.Apply(pinned, Side.A, new ChangeStatStage(EffectTarget.Self, StatId.Attack, 1, 100), pinned.Rng, log, out _);
        Assert.Equal(before, log.Count);

        // WithDamage(MaxHp - 1) leaves 1 HP. For example, with MaxHp 150, HealPercent(50) gives 1
        // + 75 = 76.
        var hurt = state.WithCreature(Side.A, state.SideA.Active.WithDamage(state.SideA.Active.MaxHp - 1));
        EffectResolver.Apply(hurt, Side.A, new HealPercent(50), hurt.Rng, log, out var healed);
        Assert.Equal(1 + hurt.SideA.Active.MaxHp / 2, healed.SideA.Active.CurrentHp);

        // RecoilPercent passed through Apply leaves the state equal to before. Recoil is only
        // applied by ApplyRecoil.
        EffectResolver.Apply(state, Side.A, new RecoilPercent(25), state.Rng, log, out var untouched);
        Assert.Equal(state, untouched);
        // 25 percent of the 40 damage dealt is 10 HP taken from the attacker. With 0 damage dealt,
        // the state stays the same.
        var recoiled = EffectResolver.ApplyRecoil(state, Side.A, 40, 25, log);
        Assert.Equal(state.SideA.Active.CurrentHp - 10, recoiled.SideA.Active.CurrentHp);
        Assert.Equal(state, EffectResolver.ApplyRecoil(state, Side.A, 0, 25, log));
    }
}
