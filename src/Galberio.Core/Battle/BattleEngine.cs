using System;
using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Contracts;
using Galberio.Core.Catch;
using Galberio.Core.Moves;
using Galberio.Core.Passives;

namespace Galberio.Core.Battle;

/// <summary>
/// The turn loop for one match.
///
/// Everything it does is a pure function of its inputs — the state, both chosen
/// actions, and the RNG the state carries. No clocks, no I/O, no hidden state.
/// </summary>
public sealed class BattleEngine
{
    public const int MaxTurns = 100;
    public const int FullParalysisPercent = 25;

    private readonly IMoveLookup _moves;
    private readonly CatchRules _catch;

    public BattleEngine(IMoveLookup moves) : this(moves, CatchRules.Default) { }

    public BattleEngine(IMoveLookup moves, CatchRules rules)
    {
        _moves = moves;
        _catch = rules ?? throw new ArgumentNullException(nameof(rules));
    }

    // ---------------------------------------------------------------- Calls

    /// <summary>
    /// Start the match. Both Trainers bring out their lead, entry hazards
    /// fire for it, and the first turn begins.
    /// </summary>
    public BattleState ChooseLeads(
        BattleState state,
        int slotA, int slotB,
        out IReadOnlyList<BattleEvent> events)
    {
        Require(state, BattlePhase.TeamPreview);

        var log = new List<BattleEvent>();

        var next = state with
        {
            SideA = state.SideA with { ActiveIndex = slotA },
            SideB = state.SideB with { ActiveIndex = slotB },
            Phase = BattlePhase.AwaitingActions,
            Turn = 1,
        };

        // Each switch event is emitted into `next` by ref before the on-enter passives read it.
        // A's entry passive fires before B's.
        log.Add(Emit.CreatureSwitched(next, Side.A, slotA, ref next));
        log.Add(Emit.CreatureSwitched(next, Side.B, slotB, ref next));

        next = OnEnter(next, Side.A, log);
        next = OnEnter(next, Side.B, log);

        log.Add(Emit.TurnBegan(next, next.Turn, ref next));
        events = log;
        return next;
    }

    /// <summary>
    /// One turn: both chosen actions, resolved in order, until both are spent
    /// (or someone loses).
    /// </summary>
    public BattleState ResolveTurn(
        BattleState state,
        BattleAction actionA,
        BattleAction actionB,
        out IReadOnlyList<BattleEvent> events)
    {
        Require(state, BattlePhase.AwaitingActions);

        var log = new List<BattleEvent>();
        var next = state;

        // Forfeit cancels the whole turn.
        if (actionA is ForfeitAction) { events = log; return End(next, Side.B, EndReason.Forfeit, log); }
        if (actionB is ForfeitAction) { events = log; return End(next, Side.A, EndReason.Forfeit, log); }

        // TurnOrder may draw from the RNG to break a tie, so its returned stream has to be stored
        // before any action draws again.
        var rng = TurnOrder.Resolve(next, actionA, actionB, _moves, out var first);
        next = next with { Rng = rng };
        var second = BattleState.Other(first);

        var aFirst = first == Side.A;
        next = Act(next, first, aFirst ? actionA : actionB, log);

        // If the first action ends the match by a catch or a double faint, the second action and
        // end-of-turn steps never run.
        if (next.IsOver)
        {
            events = log;
            return next;
        }

        // A fainted Creature's queued action is void.
        if (!next[second].Active.IsFainted)
        {
            next = Act(next, second, aFirst ? actionB : actionA, log);
        }

        next = EndOfTurn(next, first, log);
        return Conclude(next, log, out events);
    }

    /// <summary>
    /// True when this side's active Creature just fainted and it still has
    /// Creatures left in its Team. The session runs
    /// <see cref="ResolveForcedSwitch"/> before the next turn's actions.
    /// </summary>
    public bool NeedsForcedSwitch(BattleState state, Side side)
        => state.Phase == BattlePhase.ForcedSwitch && state[side].Active.IsFainted;

    public BattleState ResolveForcedSwitch(
        BattleState state,
        Side side,
        int slot,
        out IReadOnlyList<BattleEvent> events)
    {
        Require(state, BattlePhase.ForcedSwitch);

        var log = new List<BattleEvent>();
        if (!state[side].CanSwitchTo(slot))
            throw new ArgumentOutOfRangeException(nameof(slot), slot, "Not a legal replacement.");

        var next = state.With(side, state[side] with { ActiveIndex = slot });
        log.Add(Emit.CreatureSwitched(next, side, slot, ref next));
        next = OnEnter(next, side, log);

        // When both actives fainted, the first replacement returns without starting a turn. The
        // Phase stays ForcedSwitch until the other side has also sent in a Creature.
        if (NeedsForcedSwitch(next, BattleState.Other(side)))
        {
            events = log;
            return next;
        }

        // The turn number only advances after every forced switch is done.
        next = next with { Phase = BattlePhase.AwaitingActions, Turn = next.Turn + 1 };
        log.Add(Emit.TurnBegan(next, next.Turn, ref next));
        events = log;
        return next;
    }

    /// <summary>
    /// A Trainer withdraws between turns — the button they press after every
    /// Creature of theirs is gone, or anytime they choose not to fight on.
    /// </summary>
    /// <param name="loser">Who is withdrawing.</param>
    public BattleState Concede(BattleState state, Side loser, EndReason reason,
        out IReadOnlyList<BattleEvent> events)
    {
        // Concede skips the phase check, so it can end a match in any phase except Ended.
        if (state.IsOver) throw new InvalidOperationException("The match has already ended.");

        var log = new List<BattleEvent>();
        var next = End(state, BattleState.Other(loser), reason, log);
        events = log;
        return next;
    }

    // --------------------------------------------------------------- Turn body

    private BattleState Act(BattleState state, Side side, BattleAction action, List<BattleEvent> log)
    {
        return action switch
        {
            SwitchAction switchAction => Switch(state, side, switchAction.SlotIndex, log),
            MoveAction move => UseMove(state, side, move.MoveIndex, log),
            ThrowSealAction throwSeal => ThrowSeal(state, side, throwSeal, log),
            _ => state,
        };
    }

    /// <summary>
    /// Spends the turn on a Resonance Seal — the roll happens now, in the
    /// match's own stream, so the same base and seed always catch (or fail to).
    /// A successful catch ends the battle.
    /// </summary>
    private BattleState ThrowSeal(
        BattleState state,
        Side side,
        ThrowSealAction thrown,
        List<BattleEvent> log)
    {
        var wild = state.Wild;
        // Seals only work against the wild side. A throw at a trainer side, or in a match without
        // a wild Creature, uses up the action and changes nothing.
        if (wild is null || wild.Side == side) return state;

        var sealOk = _catch.Has(thrown.Seal);
        var berryOk = thrown.Berry is not { } berry || _catch.Has(berry);
        // A seal, or an optional berry, that the catch rules don't list voids the throw before any
        // RNG draw.
        if (!sealOk || !berryOk) return state;

        var target = state[wild.Side].Active;
        if (target.IsFainted) return state;

        // Catch odds use the target's current HP and status, so earlier damage and status this
        // turn affect it.
        var rng = CatchCalculator.Resolve(
            new CatchAttempt(wild.CatchRate, target.MaxHp, target.CurrentHp, target.Status, thrown.Seal, thrown.Berry),
            _catch, state.Rng, out var outcome);

        var next = state with { Rng = rng };
        log.Add(Emit.SealThrown(next, side, thrown.Seal, outcome.Shakes, outcome.Caught, ref next));

        if (!outcome.Caught) return next;

        // The thrower wins the match on a catch.
        return End(next, side, EndReason.Caught, log);
    }

    private static BattleState Switch(
        BattleState state, Side side, int slot, List<BattleEvent> log)
    {
        if (!state[side].CanSwitchTo(slot)) return state;

        var next = state.With(side, state[side].SwitchTo(slot));
        log.Add(Emit.CreatureSwitched(next, side, slot, ref next));
        return OnEnter(next, side, log);
    }

    /// <summary>
    /// Fires the new Creature's <see cref="OnEnterLowerFoeStat"/>
    /// <see cref="Passives"/> once, lowering the foe's stat by the pull's stage
    /// delta, floored at the stage cap.
    /// </summary>
    private static BattleState OnEnter(BattleState state, Side arrived, List<BattleEvent> log)
    {
        var who = state[arrived].Active;
        var foe = BattleState.Other(arrived);
        var next = state;

        foreach (var pull in who.PassivesOf<OnEnterLowerFoeStat>())
        {
            var target = next[foe].Active;
            // The check is made per passive against the current foe state, so a fainted foe is
            // skipped rather than ending the loop.
            if (target.IsFainted) continue;

            // Stages.Change is given the negated amount. `moved` is the change actually applied
            // after the stage cap, and a Creature already at the floor produces no event.
            var lowered = target.Stages.Change(pull.Stat, -pull.Stages, out var moved);
            if (moved == 0) continue;

            next = next.WithCreature(foe, target with { Stages = lowered });
            log.Add(Emit.StatStageChanged(next, foe, pull.Stat, moved, ref next));
        }

        return next;
    }

    private BattleState UseMove(
        BattleState state, Side side, int moveIndex, List<BattleEvent> log)
    {
        var attacker = state[side].Active;
        if (attacker.IsFainted) return state;

        var next = state;

        // Sleep check.
        next = CheckSleep(next, side, out var asleep, log);
        if (asleep) return next;

        // The Creature is read again because CheckSleep may have cleared its Sleep. A Creature
        // that wakes acts on the same turn.
        attacker = next[side].Active;        // may have just woken up

        // Paralysis: a flat 25% roll that skips the move entirely.
        if (attacker.Status == StatusId.Paralysis)
        {
            // The roll is made before PP is spent, so a Creature stopped by paralysis keeps its PP
            // and logs no MoveUsed.
            var rng = next.Rng.Chance(FullParalysisPercent, out var hit);
            next = next with { Rng = rng };
            if (hit) return next;
        }

        // Out of PP: Struggle, which spends no PP.
        Move move;
        if (attacker.IsOutOfPp)
        {
            // Struggle is chosen whenever the Creature is out of PP, whatever moveIndex was sent,
            // and no PP is spent.
            move = _moves.Get(StruggleId);
        }
        else
        {
            // A chosen slot with no PP, while other moves still have some, voids the action
            // without using a move or touching the RNG.
            if (!attacker.HasPp(moveIndex)) return next;
            move = _moves.Get(attacker.Moves[moveIndex]);
            next = next.WithCreature(side, attacker.SpendPp(moveIndex));
        }

        log.Add(Emit.MoveUsed(next, side, move.Id, ref next));

        // Accuracy.
        if (move.CanMiss)
        {
            // The accuracy roll comes after PP is spent and MoveUsed is emitted, so a miss still
            // costs PP.
            var rng = next.Rng.Chance(move.Accuracy, out var lands);
            next = next with { Rng = rng };
            if (!lands)
            {
                log.Add(Emit.MoveMissed(next, side, move.Id, ref next));
                return next;
            }
        }

        // Damage first, then effects — a KO skips the move's effects.
        if (move.IsDamaging)
        {
            next = DealDamage(next, side, BattleState.Other(side), move, log, out var dealt);

            // Recoil moves are handled here, against the damage actually dealt, and the attacker's
            // faint is checked after each one. The general effect loop below runs over the same
            // `move.Effects` again, so what it does with a RecoilPercent depends on
            // EffectResolver.Apply.
            foreach (var effect in move.Effects)
                if (effect is RecoilPercent recoil)
                {
                    next = EffectResolver.ApplyRecoil(next, side, dealt, recoil.PercentOfDamageDealt, log);
                    next = CheckFaint(next, side, log);
                }

            // If the target is knocked out, the move's remaining effects are skipped and the
            // method returns, so the target's faint has already been recorded by DealDamage.
            if (next[BattleState.Other(side)].Active.IsFainted) return next;
        }

        foreach (var effect in move.Effects)
        {
            var rng = EffectResolver.Apply(next, side, effect, next.Rng, log, out var applied);
            next = applied with { Rng = rng };
        }

        return CheckFaint(next, BattleState.Other(side), log);
    }

    private BattleState DealDamage(
        BattleState state, Side side, Side target, Move move,
        List<BattleEvent> log, out int dealt)
    {
        var attacker = state[side].Active;
        var defender = state[target].Active;

        var rng = DamageCalculator.Compute(attacker, defender, move, state.Rng, out var result);
        var next = state with { Rng = rng };

        var damage = result.Damage;

        // Passive::SurviveOneLethalHit: a blow that would bring the Creature
        // to 0 HP leaves it at 1 instead, but only when it was at full health
        // when the blow landed, and only once. A blow that wouldn't be
        // lethal — or a Creature already hurt — takes the hit as normal.
        // Never an immunity: the very next lethal hit finishes it off.
        var survived = false;
        // The save applies only when the blow is not immune, would take the defender to 0 or
        // below, lands while it is at full HP, and it has not used the save before. With a MaxHp
        // of 120 and a 150-damage hit, the damage becomes 119 and the Creature is left at 1.
        if (!result.Immune && damage >= defender.CurrentHp
            && defender.CurrentHp == defender.MaxHp
            && !defender.LethalHitSurvived
            && defender.PassivesOf<SurviveOneLethalHit>().Any())
        {
            damage = defender.CurrentHp - 1;
            survived = true;
        }

        var damaged = defender.WithDamage(damage);
        // The flag is set on the damaged copy, so a later lethal hit fails the
        // `!LethalHitSurvived` test and lands in full.
        if (survived) damaged = damaged with { LethalHitSurvived = true };

        next = next.WithCreature(target, damaged);
        log.Add(Emit.DamageDealt(next, target, damage,
            result.Effectiveness, result.Critical, ref next));

        // The attacker is hurt too, for a fraction of its own max HP, each
        // time it deals damage. Its own Health Bar reports it.
        foreach (var recoil in attacker.PassivesOf<ScaleDamageDealt>())
        {
            if (recoil.RecoilPercent <= 0 || damage <= 0) continue;

            var self = next[side].Active;
            var recoilDamage = Math.Max(1, self.MaxHp * recoil.RecoilPercent / 100);
            next = next.WithCreature(side, self.WithDamage(recoilDamage));
            log.Add(Emit.DamageDealt(next, side, recoilDamage,
                Effectiveness.Neutral, critical: false, ref next));
            next = CheckFaint(next, side, log);
        }

        dealt = damage;
        return CheckFaint(next, target, log);
    }

    // ---------------------------------------------------------------- Status

    private static BattleState CheckSleep(
        BattleState state, Side side, out bool asleep, List<BattleEvent> log)
    {
        var creature = state[side].Active;
        if (creature.Status != StatusId.Sleep)
        {
            asleep = false;
            return state;
        }

        // The counter is decremented before it is tested, so a SleepTurnsRemaining of 1 wakes the
        // Creature on this call. A value of 0 or less also wakes it at once.
        var turns = creature.SleepTurnsRemaining - 1;
        if (turns <= 0)
        {
            var woken = state.WithCreature(side, creature with { Status = null, SleepTurnsRemaining = 0 });
            log.Add(Emit.StatusCleared(woken, side, StatusId.Sleep, ref woken));
            asleep = false;
            return woken;
        }

        asleep = true;
        return state.WithCreature(side, creature with { SleepTurnsRemaining = turns });
    }

    // ---------------------------------------------------------------- Faints

    private static BattleState CheckFaint(BattleState state, Side side, List<BattleEvent> log)
    {
        var who = state[side];
        if (!who.Active.IsFainted) return state;

        // Emit the faint exactly once per Creature: re-entrant checks (a KO'ing
        // effect inside ongoing damage) would otherwise repeat it.
        foreach (var already in log)
            if (already is CreatureFainted f && f.Side == side && f.SlotIndex == who.ActiveIndex)
                return state;

        // `state` is passed by ref, so the state returned here is the one Emit produced along with
        // the event.
        log.Add(Emit.CreatureFainted(state, side, who.ActiveIndex, ref state));
        return state;
    }

    // ------------------------------------------------------------ End of turn

    /// <summary>
    /// Residual damage for both sides, first mover first; then both Passive
    /// upkeeps in the same order.
    /// </summary>
    private static BattleState EndOfTurn(BattleState state, Side first, List<BattleEvent> log)
    {
        var second = BattleState.Other(first);
        // The order is first mover's residual, second's residual, then first's upkeep, then
        // second's. Residual damage therefore always lands before any end-of-turn heal.
        return PassiveUpkeep(PassiveUpkeep(
            ResidualDamage(ResidualDamage(state, first, log), second, log),
            first, log), second, log);
    }

    /// <summary>
    /// Applies both Creature <see cref="Passives"/> that tick at the end of a
    /// turn, if the Creature is still standing: an
    /// <see cref="EndOfTurnHeal"/> restores a fixed fraction of max HP (clamped
    /// to what's missing, as <see cref="BattleCreature.WithHealing"/> does), and
    /// an <see cref="EndOfTurnRaiseOwnStat"/> raises an own stat by a fixed
    /// number of stages (a stat that doesn't move emits nothing).
    /// </summary>
    private static BattleState PassiveUpkeep(
        BattleState state, Side side, List<BattleEvent> log)
    {
        var who = state[side].Active;
        // This is checked against the Creature as it was when the method was entered. Passives are
        // read from that snapshot, and HP and stages are re-read in each loop.
        if (who.IsFainted) return state;

        var next = state;

        foreach (var heal in who.PassivesOf<EndOfTurnHeal>())
        {
            var creature = next[side].Active;
            // A Creature at full HP gets no heal and no HealingApplied event.
            if (creature.CurrentHp >= creature.MaxHp) continue;

            // A floor of 1 keeps a tiny heal from rounding to nothing.
            var amount = Math.Max(1, creature.MaxHp * heal.PercentOfMaxHp / 100);
            var healed = creature.WithHealing(amount);
            next = next.WithCreature(side, healed);
            log.Add(Emit.HealingApplied(next, side,
                healed.CurrentHp - creature.CurrentHp, ref next));
        }

        foreach (var raise in who.PassivesOf<EndOfTurnRaiseOwnStat>())
        {
            var creature = next[side].Active;

            var raised = creature.Stages.Change(raise.Stat, raise.Stages, out var moved);
            if (moved == 0) continue;

            next = next.WithCreature(side, creature with { Stages = raised });
            log.Add(Emit.StatStageChanged(next, side, raise.Stat, moved, ref next));
        }

        return next;
    }

    /// <summary>
    /// Burn, Rime, and poison tick.
    /// </summary>
    private static BattleState ResidualDamage(
        BattleState state, Side side, List<BattleEvent> log)
    {
        var creature = state[side].Active;
        if (creature.IsFainted || creature.Status is not { } status) return state;

        var damagePer16 = status switch
        {
            StatusId.Burn => 16,
            StatusId.Rime => 16,
            StatusId.Poison => 8,
            _ => 0,
        };

        // Paralysis, Sleep and any other status deal no residual damage.
        if (damagePer16 == 0) return state;

        // The divisor is a denominator, not a damage count. With MaxHp 160, Burn and Rime deal
        // 160/16 = 10, and Poison deals 160/8 = 20. The floor of 1 keeps Creatures with tiny MaxHp
        // taking damage.
        var maxDamage = Math.Max(1, creature.MaxHp / damagePer16);
        var next = state.WithCreature(side, creature.WithDamage(maxDamage));
        log.Add(Emit.DamageDealt(next, side, maxDamage, Effectiveness.Neutral, critical: false, ref next));
        return CheckFaint(next, side, log);
    }

    // -------------------------------------------------------------- Conclusion

    private static BattleState Conclude(
        BattleState state, List<BattleEvent> log, out IReadOnlyList<BattleEvent> events)
    {
        events = log;

        var aLost = state.SideA.HasLost;
        var bLost = state.SideB.HasLost;

        // A side with no Creatures left loses; if both are out at once, the
        // tiebreak decides.
        if (aLost || bLost)
            return End(state,
                aLost && bLost ? Tiebreak(state, out _) : aLost ? Side.B : Side.A,
                EndReason.AllFainted, log);

        // One down. Whoever's Trainer still has Creatures picks the next one,
        // and the match waits.
        if (state.SideA.Active.IsFainted || state.SideB.Active.IsFainted)
            return state with { Phase = BattlePhase.ForcedSwitch };

        // Turn limit: the tiebreak decides.
        if (state.Turn >= MaxTurns)
        {
            var winner = Tiebreak(state, out var rng);
            return End(state with { Rng = rng }, winner, EndReason.TurnLimit, log);
        }

        var nextState = state with { Turn = state.Turn + 1 };
        log.Add(Emit.TurnBegan(nextState, nextState.Turn, ref nextState));
        return nextState;
    }

    /// <summary>
    /// More Creatures left, then more combined health, then the match's own
    /// coin.
    /// </summary>
    private static Side Tiebreak(BattleState state, out Rng rng)
    {
        rng = state.Rng;

        var aCreatures = Alive(state.SideA);
        var bCreatures = Alive(state.SideB);
        // Comparisons go in order: Creatures still standing, then the summed whole-number HP
        // percentages, then a coin flip that draws from the match RNG.
        if (aCreatures != bCreatures) return aCreatures > bCreatures ? Side.A : Side.B;

        var aHealth = HealthPercent(state.SideA);
        var bHealth = HealthPercent(state.SideB);
        if (aHealth != bHealth) return aHealth > bHealth ? Side.A : Side.B;

        rng = rng.CoinFlip(out var heads);
        return heads ? Side.A : Side.B;
    }

    private static int Alive(BattleSide side)
    {
        var count = 0;
        foreach (var creature in side.Team) if (!creature.IsFainted) count++;
        return count;
    }

    private static int HealthPercent(BattleSide side)
    {
        var total = 0;
        // Each Creature adds its own truncated percentage, so the total can reach 100 times the
        // team size. 37/120 HP adds 30.
        foreach (var creature in side.Team) total += creature.CurrentHp * 100 / creature.MaxHp;
        return total;
    }

    private static BattleState End(
        BattleState state, Side winner, EndReason reason, List<BattleEvent> log)
    {
        var ended = state with { Phase = BattlePhase.Ended, Winner = winner, Reason = reason };
        log.Add(Emit.BattleEnded(ended, winner, reason, ref ended));
        return ended;
    }

    private static void Require(BattleState state, BattlePhase phase)
    {
        if (state.Phase != phase)
            throw new InvalidOperationException($"Battle is in {state.Phase}, not {phase}.");
    }

    /// <summary>Struggle — the 0-PP fallback.</summary>
    public static readonly MoveId StruggleId = new(99);
}
