/*
 * Turns one server report of a battle turn into an ordered list of timed beats for the screen, and
 * updates the BattleView as it reads. Narrate passes each event in order to Read, which matches it
 * by type. Read either builds the beat inline or hands it to Hurt or Threw, and it changes the
 * creature, side or view state the event implies. The small lookups at the end turn ids, deltas
 * and end reasons into display text. Turn, phase and deadline are copied from the report only
 * after all events are read.
 */
using System;
using System.Collections.Generic;
using Galberio.Core.Contracts;
using Galberio.Core.Moves;
using Galberio.Wire;

namespace Galberio.Presentation
{
    /// <summary>
    /// Reads what the server decided and retells it as what happened.
    /// </summary>
    public sealed class BattleNarrator
    {
        /// <summary>
        /// Used only by NameOf to turn a move id into a display name.
        /// </summary>
        private readonly IMoveLookup _moves;
        private readonly BeatTiming _timing;

        public BattleNarrator(BattleView view, IMoveLookup moves, BeatTiming timing = null)
        {
            View = view ?? throw new ArgumentNullException(nameof(view));
            _moves = moves ?? throw new ArgumentNullException(nameof(moves));
            // A null timing falls back to BeatTiming.Default, so every beat duration comes from a
            // non-null timing.
            _timing = timing ?? BeatTiming.Default;
        }

        public BattleView View { get; }

        /// <summary>
        /// The beats for one reported turn, in the order they play.
        /// Also brings the view up to date, so that by the time the last beat plays, it shows the
        /// state the server reported.
        /// </summary>
        public IReadOnlyList<Beat> Narrate(Happened news)
        {
            // Beats are appended in the same order as news.Events, so playback follows the
            // server's event order.
            var beats = new List<Beat>();
            foreach (BattleEvent e in news.Events)
            {
                Read(e, beats);
            }

            // These are set after the loop, so no event handler sees the new turn, phase or
            // deadline.
            View.Turn = news.Turn;
            View.Phase = news.Phase;
            View.DeadlineMs = news.DeadlineMs;
            return beats;
        }

        private void Read(BattleEvent e, List<Beat> beats)
        {
            // Each event is matched against one type test after another, and the first match
            // returns. An event type that matches none adds no beat and leaves the view unchanged.
            if (e is TurnBegan turnBegan)
            {
                beats.Add(new Say($"— turn {turnBegan.Turn} —", _timing.TurnMs));
                return;
            }

            if (e is CreatureSwitched switched)
            {
                // ActiveIndex changes before any later event in this report is read, so later
                // MoveUsed, DamageDealt and similar events that go through View.Active reach the
                // creature just sent out.
                Of(switched.Side).ActiveIndex = switched.SlotIndex;
                CreatureOnField creature = View.At(switched.Side, switched.SlotIndex);
                beats.Add(new SendOut(switched.Side, switched.SlotIndex, creature.Name, $"{Who(switched.Side)} sent out {creature.Name}!", _timing.SendOutMs));
                return;
            }

            if (e is MoveUsed used)
            {
                CreatureOnField attacker = View.Active(used.Side);
                // PP is taken from the acting side's current active creature, keyed by move id.
                attacker.Spend(used.Move);
                beats.Add(new Strike(used.Side, used.Move, $"{attacker.Name} used {NameOf(used.Move)}!", _timing.StrikeMs));
                return;
            }

            if (e is MoveMissed missed)
            {
                beats.Add(new Say($"{View.Active(missed.Side).Name}'s attack missed!", _timing.MessageMs));
                return;
            }

            if (e is DamageDealt damage)
            {
                Hurt(damage, beats);
                return;
            }

            if (e is HealingApplied healing)
            {
                CreatureOnField target = View.Active(healing.Target);
                int hpBefore = target.Hp;
                // Healing is capped at MaxHp: Hp 90, MaxHp 100, Amount 25 gives hpAfter = min(100,
                // 115) = 100.
                int hpAfter = Math.Min(target.MaxHp, target.Hp + healing.Amount);
                // The beat carries both HP values before Hp is overwritten, so its animation does
                // not depend on the view's later state. The flag is true here and false in Hurt.
                beats.Add(new Drain(healing.Target, hpBefore, hpAfter, target.MaxHp, true, _timing.DrainFor(healing.Amount, target.MaxHp)));
                target.Hp = hpAfter;
                beats.Add(new Say($"{target.Name} recovered health!", _timing.MessageMs));
                return;
            }

            if (e is StatusApplied applied)
            {
                CreatureOnField target = View.Active(applied.Target);
                target.Status = applied.Status;
                beats.Add(new Say(target.Name + " " + Became(applied.Status) + "!", _timing.MessageMs));
                return;
            }

            if (e is StatusCleared cleared)
            {
                CreatureOnField target = View.Active(cleared.Target);
                target.Status = null;
                beats.Add(new Say($"{target.Name} shook it off!", _timing.MessageMs));
                return;
            }

            if (e is StatStageChanged stage)
            {
                // Stat stage changes only produce text. The view keeps no stage values.
                beats.Add(new Say($"{View.Active(stage.Target).Name}'s {Plain(stage.Stat)} {Moved(stage.Delta)}!", _timing.MessageMs));
                return;
            }

            if (e is CreatureFainted fainted)
            {
                CreatureOnField creature = View.At(fainted.Side, fainted.SlotIndex);
                creature.Hp = 0;
                beats.Add(new Faint(fainted.Side, fainted.SlotIndex, $"{creature.Name} fainted!", _timing.FaintMs));
                return;
            }

            if (e is TurnTimedOut lost)
            {
                // The timeout count is shown as reported, next to a fixed "of 3".
                beats.Add(new Say(lost.Side == View.Me ? $"You ran out of time. ({lost.TimeoutCount} of 3)" : $"They ran out of time. ({lost.TimeoutCount} of 3)", _timing.MessageMs));
                return;
            }

            if (e is SealThrown thrown)
            {
                Threw(thrown, beats);
                return;
            }

            if (e is BattleEnded ended)
            {
                // The end result is stored on the view before the Finish beat is built, and Ending
                // reads the same event.
                View.IsOver = true;
                View.Winner = ended.Winner;
                View.Reason = ended.Reason;
                beats.Add(new Finish(ended.Winner, ended.Reason, Ending(ended), _timing.FinishMs));
                return;
            }
        }

        private void Threw(SealThrown seal, List<Beat> beats)
        {
            // The seal's target is the active creature on the side opposite the thrower.
            CreatureOnField target = View.Active(seal.Thrower == View.Me ? View.Foe : View.Me);
            beats.Add(new Say(seal.Thrower == View.Me ? "You throw a seal." : "They throw a seal.", _timing.MessageMs));

            // One "..." beat per shake. A Shakes value of zero or less adds none.
            for (var shake = 0; shake < seal.Shakes; shake++)
            {
                beats.Add(new Say("...", _timing.MessageMs));
            }

            // A caught result adds no beat here.
            if (!seal.Caught)
            {
                beats.Add(new Say($"{target.Name} broke free!", _timing.MessageMs));
            }
        }

        private void Hurt(DamageDealt damage, List<Beat> beats)
        {
            CreatureOnField target = View.Active(damage.Target);
            // HP floors at zero: Hp 30 and Amount 45 give after = max(0, -15) = 0. When the hit is
            // Immune, the method returns before Hp is written, so HP stays unchanged.
            var after = Math.Max(0, target.Hp - damage.Amount);

            if (damage.Effectiveness == Effectiveness.Immune)
            {
                beats.Add(new Say($"It had no effect on {target.Name}...", _timing.MessageMs));
                return;
            }

            if (damage.Critical)
            {
                beats.Add(new Say("A critical hit!", _timing.MessageMs));
            }

            // The Drain beat takes the old Hp as its start before Hp is replaced, the same order
            // as in the healing branch.
            beats.Add(new Drain(damage.Target, target.Hp, after, target.MaxHp, false, _timing.DrainFor(damage.Amount, target.MaxHp)));
            target.Hp = after;

            // Neutral and any unlisted effectiveness give null, so no extra message beat is added.
            string note = Note(damage.Effectiveness);
            if (note != null)
            {
                beats.Add(new Say(note, _timing.MessageMs));
            }
        }

        // ---- Lookups ----

        private SideOnField Of(Side side) => View.Of(side);

        private string Who(Side side) => side == View.Me ? "You" : "The opponent";

        private string NameOf(MoveId move)
        {
            try
            {
                // Any exception from the lookup falls back to "move #" followed by the raw id
                // value, so narration goes on without a name.
                return _moves.Get(move).Name;
            }
            catch (Exception)
            {
                return "move #" + move.Value;
            }
        }

        private static string Note(Effectiveness e) => e switch
        {
            Effectiveness.SuperEffective => "It's super effective!",
            Effectiveness.Neutral => null,
            Effectiveness.NotVeryEffective => "It's not very effective...",
            Effectiveness.Resisted => "It barely scratched it...",
            Effectiveness.Devastating => "It's devastating!",
            _ => null,
        };

        private static string Became(StatusId status) => status switch
        {
            StatusId.Burn => "was burned",
            StatusId.Poison => "was poisoned",
            StatusId.Paralysis => "was paralysed",
            StatusId.Sleep => "fell asleep",
            StatusId.Rime => "was frozen over",
            _ => "was afflicted with " + status,
        };

        private static string Plain(StatId stat) => stat switch
        {
            StatId.Hp => "health",
            StatId.Attack => "Attack",
            StatId.Defense => "Defence",
            StatId.SpAttack => "Sp. Attack",
            StatId.SpDefense => "Sp. Defence",
            StatId.Speed => "Speed",
            _ => stat.ToString(),
        };

        /// <summary>
        /// Deltas are grouped by size: 3 gives "rose sharply", -1 gives "fell", and 0 gives "did
        /// not change".
        /// </summary>
        private static string Moved(int delta) => delta switch
        {
            >= 2 => "rose sharply",
            1 => "rose",
            -1 => "fell",
            <= -2 => "fell harshly",
            _ => "did not change",
        };

        private string Ending(BattleEnded ended)
        {
            // Each end text is picked from this side's point of view, by comparing the winner with
            // View.Me.
            var mine = ended.Winner == View.Me;
            return ended.Reason switch
            {
                EndReason.Forfeit => mine ? "The opponent gave up." : "You gave up.",
                EndReason.Timeout => mine ? "The opponent ran out of time." : "You ran out of time.",
                EndReason.Disconnect => mine ? "The opponent left." : "You lost the connection.",
                EndReason.TurnLimit => mine ? "Time ran out — you were ahead." : "Time ran out — you were behind.",
                EndReason.Caught => mine ? "The seal held. It is yours." : "It got away — caught by the other side.",
                _ => mine ? "You win!" : "You lose.",
            };
        }
    }
}
