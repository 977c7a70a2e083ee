/*
 * Runs one two-sided battle by collecting one action per side for each phase and handing both to
 * the engine once neither side still owes one. Submit checks a command's battle id, turn and phase
 * before Record stores it in the pending pair. Advance then resolves team preview, a full turn or
 * forced switches, clears the pair and appends the engine's events to the log. Timeout plays a
 * default action for a silent side, while forfeits, disconnects and reaching the timeout limit go
 * through Finish, which concedes the match. Callers poll new events by sequence through
 * EventsAfter.
 */
using System;
using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Battle
{
    public sealed class BattleSession
    {
        private readonly BattleEngine _engine;
        private BattleState _state;
        private readonly List<BattleEvent> _log = new List<BattleEvent>();
        /// <summary>
        /// One pending action per side, index 0 for A and 1 for B (see Index); both entries are
        /// cleared together after every resolution or concession.
        /// </summary>
        private readonly BattleAction?[] _pending = new BattleAction?[2];

        /// <summary>
        /// When a side's move-turn timeout count reaches this value, the timeout forfeits the match
        /// instead of playing a move.
        /// </summary>
        public const int TimeoutsAllowed = 3;

        public BattleSession(BattleEngine engine, BattleState start)
        {
            _engine = engine ?? throw new ArgumentNullException(nameof(engine));
            _state = start ?? throw new ArgumentNullException(nameof(start));
        }

        public BattleState State => _state;
        public BattlePhase Phase => _state.Phase;
        public bool IsOver => _state.IsOver;

        public int TimeoutsOf(Side side) => _state[side].TimeoutCount;

        /// <summary>
        /// True only while the battle runs, the side owes an action in the current phase and has
        /// not yet recorded one; in a forced switch, a side the engine does not name owes nothing.
        /// </summary>
        public bool IsWaitingOn(Side side) =>
            !_state.IsOver && Owes(side) && _pending[Index(side)] is null;

        /// <summary>
        /// Scans the whole log each call; passing the last sequence a caller saw returns only later
        /// events, as a new list that is empty when nothing newer exists.
        /// </summary>
        public IReadOnlyList<BattleEvent> EventsAfter(int sequence)
        {
            var newer = new List<BattleEvent>();
            foreach (var e in _log)
                if (e.Sequence > sequence) newer.Add(e);
            return newer;
        }

        public SubmitResult Submit(Side side, BattleCommand command)
        {
            if (command is null) throw new ArgumentNullException(nameof(command));
            if (_state.IsOver) return SubmitResult.Refuse(RejectReason.BattleOver);
            // Commands stamped for another battle or another turn are refused before any phase
            // check, so stale input cannot act on the current turn.
            if (!command.Battle.Equals(_state.Id)) return SubmitResult.Refuse(RejectReason.WrongBattle);
            if (command.Turn != _state.Turn) return SubmitResult.Refuse(RejectReason.WrongTurn);

            switch (command)
            {
                case Forfeit forfeit:
                    // A forfeit is accepted in any phase and ends the match at once, with the
                    // submitting side as loser.
                    return Finish(side, EndReason.Forfeit);

                case ChooseLead lead:
                    if (_state.Phase != BattlePhase.TeamPreview) return SubmitResult.Refuse(RejectReason.WrongPhase);
                    // The lead slot must lie in [0, Team.Count); a team of six accepts 0 to 5.
                    if (lead.SlotIndex < 0 || lead.SlotIndex >= _state[side].Team.Count)
                        return SubmitResult.Refuse(RejectReason.IllegalSlot);
                    return Record(side, new SwitchAction(lead.SlotIndex));

                case UseMove move:
                    if (_state.Phase != BattlePhase.AwaitingActions) return SubmitResult.Refuse(RejectReason.WrongPhase);
                    if (!_state[side].Active.CanUse(move.MoveIndex)) return SubmitResult.Refuse(RejectReason.IllegalMove);
                    return Record(side, new MoveAction(move.MoveIndex));

                case SwitchTo switchTo:
                    // A switch is allowed either as a normal turn action or when the engine
                    // reports that this side needs a forced switch.
                    bool moveTurn = _state.Phase == BattlePhase.AwaitingActions;
                    bool forced = _engine.NeedsForcedSwitch(_state, side);
                    if (!moveTurn && !forced) return SubmitResult.Refuse(RejectReason.WrongPhase);
                    if (!_state[side].CanSwitchTo(switchTo.SlotIndex)) return SubmitResult.Refuse(RejectReason.IllegalSlot);
                    return Record(side, new SwitchAction(switchTo.SlotIndex));

                default:
                    return SubmitResult.Refuse(RejectReason.WrongPhase);
            }
        }

        public SubmitResult Timeout(Side side)
        {
            if (_state.IsOver) return SubmitResult.Refuse(RejectReason.BattleOver);
            // A side that already acted, or owes nothing in this phase, is not penalised; the
            // caller just gets Waiting.
            if (_pending[Index(side)] is not null || !Owes(side)) return SubmitResult.Waiting();

            switch (_state.Phase)
            {
                case BattlePhase.TeamPreview:
                    // In team preview, a silent side leads with its first slot.
                    return Record(side, new SwitchAction(0));

                case BattlePhase.ForcedSwitch:
                    return Record(side, new SwitchAction(FirstAvailable(side)));

                case BattlePhase.AwaitingActions:
                    // Only move turns count toward the limit. The new count is stored before the
                    // event is emitted, so the event reports the new total; a side at 2 reaches 3
                    // here and forfeits.
                    int count = _state[side].TimeoutCount + 1;
                    _state = _state.With(side, _state[side] with { TimeoutCount = count });
                    // The turn-timed-out event spends a sequence number, and the advanced state comes
                    // back into _state through the ref argument.
                    var shown = Emit.TurnTimedOut(_state, side, count, ref _state);
                    _log.Add(shown);

                    if (count >= TimeoutsAllowed)
                    {
                        var forfeit = Finish(side, EndReason.Timeout);
                        // The timed-out event goes ahead of the concession events, matching the
                        // order in which they entered the log.
                        return new SubmitResult(forfeit.Rejected, Prepend(shown, forfeit.Events));
                    }

                    // Below the limit, a randomly chosen usable move is played for the side, and
                    // this can complete the turn if the opponent has already acted.
                    var moved = Record(side, RandomLegalMove(side));
                    return new SubmitResult(moved.Rejected, Prepend(shown, moved.Events));

                default:
                    return SubmitResult.Waiting();
            }
        }

        public SubmitResult Disconnected(Side side) =>
            _state.IsOver ? SubmitResult.Refuse(RejectReason.BattleOver) : Finish(side, EndReason.Disconnect);

        private SubmitResult Record(Side side, BattleAction action)
        {
            // A side that has already acted this phase, or whose timeout already played for it, is
            // refused: its pending action stands.
            if (_pending[Index(side)] is not null) return SubmitResult.Refuse(RejectReason.WrongPhase);
            _pending[Index(side)] = action;
            return Advance();
        }

        private SubmitResult Advance()
        {
            // Resolution waits until neither side owes an action.
            if (IsWaitingOn(Side.A) || IsWaitingOn(Side.B))
                return SubmitResult.Waiting();

            var produced = new List<BattleEvent>();

            switch (_state.Phase)
            {
                case BattlePhase.TeamPreview:
                    _state = _engine.ChooseLeads(_state, Slot(Side.A), Slot(Side.B), out var lead);
                    produced.AddRange(lead);
                    break;

                case BattlePhase.AwaitingActions:
                    // Both entries are set here, since in this phase both sides owe an action and
                    // neither is still waiting.
                    _state = _engine.ResolveTurn(_state, _pending[0]!, _pending[1]!, out var turn);
                    produced.AddRange(turn);
                    break;

                case BattlePhase.ForcedSwitch:
                    // Side A's replacement resolves before side B's, and each check runs against
                    // the state left by the previous swap.
                    foreach (var side in BothSides)
                        if (_engine.NeedsForcedSwitch(_state, side))
                        {
                            _state = _engine.ResolveForcedSwitch(_state, side, Slot(side), out var swap);
                            produced.AddRange(swap);
                        }
                    break;

                default:
                    return SubmitResult.Waiting();
            }

            // Pending actions are cleared only after a resolution; the default branch above leaves
            // them in place.
            _pending[0] = null;
            _pending[1] = null;
            _log.AddRange(produced);
            return new SubmitResult(null, produced);
        }

        private SubmitResult Finish(Side loser, EndReason reason)
        {
            // Pending actions are dropped because no phase follows a concession.
            _state = _engine.Concede(_state, loser, reason, out var produced);
            _pending[0] = null;
            _pending[1] = null;
            _log.AddRange(produced);
            return new SubmitResult(null, produced);
        }

        private static int Index(Side side) => side == Side.A ? 0 : 1;

        /// <summary>
        /// The cast holds because in team preview and forced switch, Submit and Timeout record only
        /// switch actions.
        /// </summary>
        private int Slot(Side side) => ((SwitchAction)_pending[Index(side)]!).SlotIndex;

        private bool Owes(Side side) => _state.Phase switch
        {
            BattlePhase.TeamPreview => true,
            BattlePhase.AwaitingActions => true,
            BattlePhase.ForcedSwitch => _engine.NeedsForcedSwitch(_state, side),
            _ => false
        };

        /// <summary>
        /// Picks the lowest slot the side can switch to, and throws when it owes a replacement but
        /// no slot qualifies.
        /// </summary>
        private int FirstAvailable(Side side)
        {
            var owner = _state[side];
            for (int slot = 0; slot < owner.Team.Count; slot++)
                if (owner.CanSwitchTo(slot)) return slot;
            throw new InvalidOperationException("A side owes a replacement with nothing to send: the match should already be over.");
        }

        private BattleAction RandomLegalMove(Side side)
        {
            var active = _state[side].Active;
            var legal = new List<int>();
            for (int m = 0; m < active.MovePp.Count; m++)
                if (active.CanUse(m)) legal.Add(m);

            // The advanced generator is stored back so the next draw differs, and pick indexes the
            // legal list: usable moves 0 and 2 give legal = [0, 2], so a pick of 1 plays move 2.
            var rng = _state.Rng.Range(legal.Count, out int pick);
            _state = _state with { Rng = rng };
            return new MoveAction(legal[pick]);
        }

        private static IReadOnlyList<BattleEvent> Prepend(BattleEvent first, IReadOnlyList<BattleEvent> rest)
        {
            var joined = new List<BattleEvent>(rest.Count + 1) { first };
            joined.AddRange(rest);
            return joined;
        }

        /// <summary>
        /// This order fixes A-then-B resolution of forced switches.
        /// </summary>
        private static readonly Side[] BothSides = { Side.A, Side.B };
    }
}
