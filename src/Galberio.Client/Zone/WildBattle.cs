using System;
using System.Collections;
using System.Collections.Generic;
using Galberio.Client.Battle;
using Galberio.Core.Battle;
using Galberio.Core.Catch;
using Galberio.Core.Content;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Core.Moves;
using Galberio.Core.Zones;
using Galberio.Presentation;
using Galberio.Wire;
using UnityEngine;

namespace Galberio.Client.Zone
{
    /// <summary>
    /// A wild encounter in the zone. The overworld steps aside for the battle screen, where seals
    /// can be thrown. The capture rule, the move choice and the turn resolution come from Core;
    /// this class gathers the input and plays back the events.
    /// </summary>
    public sealed class WildBattle : MonoBehaviour
    {
        /// <summary>The move catalogue the engine reads, built once.</summary>
        private static readonly IMoveLookup Book = new MoveBook();
        private static readonly CatchRules Rules = CatchRules.Default;

        [SerializeField] private BattleScreen screen;
        [SerializeField] private GameObject zoneRoot;

        /// <summary>The level every party member fights at.</summary>
        private const int PartyLevel = 5;

        /// <summary>The party holds at most this many before a catch goes to the box.</summary>
        private const int PartyLimit = 3;

        /// <summary>
        /// Book and Rules are static, so they are built before any instance field needs them.
        /// </summary>
        private readonly BattleEngine _engine = new(Book, Rules);
        private readonly List<Species> _party = new();
        private readonly List<Species> _box = new();
        private readonly Dictionary<SealId, int> _seals = new();
        /// <summary>
        /// Runs in step with _party by index; each member's health is carried from one encounter
        /// into the next.
        /// </summary>
        private readonly List<int> _health = new();
        private BattleState _state;
        private BattleNarrator _narrator;
        private int? _chosenMove;
        private int? _chosenSlot;
        private bool _forfeited;
        private bool _sealAsked;

        /// <summary>Raised once the overworld is back, whatever the outcome.</summary>
        public event Action Finished;

        public IReadOnlyList<Species> Party => _party;

        public IReadOnlyList<Species> Box => _box;

        private void Awake()
        {
            // One starter at full health, and a stock of each seal the rules know.
            _party.Add(Roster.Get(new SpeciesId(21)));
            // A placeholder so that Heal has a slot to fill with the starter's full health.
            _health.Add(0);
            Heal();
            for (int i = 0; i < Rules.Seals.Count; i++)
            {
                // The first seal the rules list gets 10, the second 5, and each one after that 2.
                _seals[Rules.Seals[i].Id] = i == 0 ? 10 : i == 1 ? 5 : 2;
            }
            if (screen != null)
            {
                screen.MoveChosen += i => _chosenMove = i;
                screen.SlotChosen += i => _chosenSlot = i;
                screen.Forfeited += () => _forfeited = true;
                screen.SealAsked += () => _sealAsked = true;
            }
            gameObject.SetActive(true);
            // The battle screen starts hidden; Run shows it only while an encounter is in
            // progress.
            if (screen != null) { screen.gameObject.SetActive(false); }
        }

        /// <summary>Opens play for one encounter; the overworld steps aside until it is over.</summary>
        public void Begin(WildEncounter wild)
        {
            StartCoroutine(Run(wild));
        }

        /// <summary>
        /// One encounter from start to finish. The party fights the wild monster, turns go on until
        /// the battle is over, and the result is written back into the party, box and health.
        /// </summary>
        private IEnumerator Run(WildEncounter wild)
        {
            Species enemy = Roster.Get(wild.Species);
            if (zoneRoot != null) { zoneRoot.SetActive(false); }
            // Dereferenced without a check, unlike zoneRoot, so an encounter needs a screen
            // assigned.
            screen.gameObject.SetActive(true);
            screen.IsHunt = true;
            BattleSide side = Wounded();
            BattleSide foe = Loadout.Side(new[] { enemy }, Roster.SuggestedPoints, Book, wild.Level);
            // The seed is drawn from 1 upwards, so it is never zero.
            _state = BattleState.StartWild(new BattleId(Guid.NewGuid()), side, foe, enemy.CatchRate, (ulong)UnityEngine.Random.Range(1, int.MaxValue));
            // Leads with the first unfainted member, so a party that came out of the last fight
            // hurt doesn't open with a fainted monster.
            _state = _engine.ChooseLeads(_state, FirstStanding(side), default, out IReadOnlyList<BattleEvent> leads);
            _narrator = new BattleNarrator(new BattleView(Opening()), Book);
            screen.Bind(_narrator.View, Book);
            yield return screen.Play(_narrator.Narrate(News(leads)));
            screen.Refresh();
            while (!_state.IsOver)
            {
                // A faint leaves the battle waiting on a slot choice, which has to be settled
                // before the next turn.
                if (_state.Phase == BattlePhase.ForcedSwitch) { yield return Replace(); }
                else { yield return Turn(); }
            }
            yield return Close(enemy);
        }

        /// <summary>One offering: the player's choice, Core's answer to it, the events played back.</summary>
        private IEnumerator Turn()
        {
            BattleAction chosen = null;
            while (chosen == null)
            {
                // Flags are cleared before every prompt so that a click left over from an earlier
                // prompt isn't taken as this turn's choice.
                _chosenMove = null;
                _chosenSlot = null;
                _forfeited = false;
                _sealAsked = false;
                screen.AskAction();
                while (_chosenMove == null && _chosenSlot == null && !_forfeited && !_sealAsked) { yield return null; }
                // Throw gives null when no seals are left, which holds its line for a beat, then
                // loops back and asks again without spending the turn.
                chosen = _forfeited ? new ForfeitAction() : _sealAsked ? Throw()
                    : _chosenSlot != null ? new SwitchAction(_chosenSlot.Value) : new MoveAction(_chosenMove.Value);
                if (chosen == null) { yield return new WaitForSeconds(1.2f); }
            }
            _state = _engine.ResolveTurn(_state, chosen, Wild(), out IReadOnlyList<BattleEvent> events);
            yield return screen.Play(_narrator.Narrate(News(events)));
            screen.Refresh();
        }

        /// <summary>A standing monster steps in: asked until a standing one is named, then played back.</summary>
        private IEnumerator Replace()
        {
            _chosenSlot = null;
            screen.AskSlot("Chi mandi in campo?");
            // Slots that cannot be switched to are ignored, and the player is asked again.
            while (_chosenSlot == null || !_state[Side.A].CanSwitchTo(_chosenSlot.Value))
            {
                if (_chosenSlot != null)
                {
                    _chosenSlot = null;
                    screen.AskSlot("Chi mandi in campo?");
                }
                yield return null;
            }
            _state = _engine.ResolveForcedSwitch(_state, Side.A, _chosenSlot.Value, out IReadOnlyList<BattleEvent> events);
            yield return screen.Play(_narrator.Narrate(News(events)));
            screen.Refresh();
        }

        /// <summary>Throws the first seal still in stock, or nothing when none is left.</summary>
        private BattleAction Throw()
        {
            foreach (Seal seal in Rules.Seals)
            {
                if (_seals.TryGetValue(seal.Id, out int stock) && stock > 0)
                {
                    // Spent when the throw is chosen, before Core decides whether it lands.
                    _seals[seal.Id] = stock - 1;
                    // No berry goes with the throw.
                    return new ThrowSealAction(seal.Id, null);
                }
            }
            screen.Say("Non hai piu' sigilli.");
            return null;
        }

        /// <summary>Whatever a wild monster does: its strongest usable move against the player's active monster.</summary>
        private BattleAction Wild()
        {
            BattleCreature enemy = _state[Side.B].Active;
            BattleCreature us = _state[Side.A].Active;
            // Starts at int.MinValue so the first usable move always wins; with none usable, slot
            // 0 is sent anyway.
            int best = 0, bestDamage = int.MinValue;
            for (int slot = 0; slot < enemy.Moves.Count; slot++)
            {
                if (!enemy.CanUse(slot)) { continue; }
                Move move = Book.Get(enemy.Moves[slot]);
                // A rough ranking only: power times effectiveness, with no stats or accuracy.
                int damage = move.Power * TypeChart.Effectiveness(move.Type, us.Type1, us.Type2);
                if (damage > bestDamage) { bestDamage = damage; best = slot; }
            }
            return new MoveAction(best);
        }

        /// <summary>What the battle left goes back: health per member, a catch joins the party or the box, and a lost fight heals the party.</summary>
        private IEnumerator Close(Species wild)
        {
            // Written back before a catch is added, so the indexes still match the party that
            // fought.
            for (int i = 0; i < _health.Count; i++) { _health[i] = _state[Side.A].Team[i].CurrentHp; }
            if (_state.Reason == EndReason.Caught)
            {
                // The catch joins at full health, and its _health slot is added before HealLast
                // fills it.
                if (_party.Count < PartyLimit) { _party.Add(wild); _health.Add(0); HealLast(); screen.Say($"{wild.Name} si unisce a te!"); }
                else { _box.Add(wild); screen.Say($"{wild.Name} va nel box."); }
            }
            else if (_state[Side.A].HasLost)
            {
                // Only after a loss; a forfeit or a won fight keeps the damage taken.
                Heal();
                screen.Say("Ti risvegli all'ingresso.");
            }
            // Holds the closing message on screen before the overworld comes back.
            yield return new WaitForSeconds(1.2f);
            screen.gameObject.SetActive(false);
            if (zoneRoot != null) { zoneRoot.SetActive(true); }
            Finished?.Invoke();
        }

        private BattleSide Wounded()
        {
            BattleSide side = Loadout.Side(_party, Roster.SuggestedPoints, Book, PartyLevel);
            var team = new BattleCreature[side.Team.Count];
            // Loadout builds each member at full health, and the stored health then replaces it; a
            // member at 0 starts out fainted.
            for (int i = 0; i < team.Length; i++) { team[i] = side.Team[i] with { CurrentHp = _health[i] }; }
            // Slot 0 is set as active here, even though ChooseLeads will pick the first standing
            // member.
            return new BattleSide(team, 0);
        }

        private void Heal()
        {
            BattleSide side = Loadout.Side(_party, Roster.SuggestedPoints, Book, PartyLevel);
            for (int i = 0; i < _health.Count; i++) { _health[i] = side.Team[i].MaxHp; }
        }

        private void HealLast()
        {
            BattleSide side = Loadout.Side(_party, Roster.SuggestedPoints, Book, PartyLevel);
            // Builds the whole party just to read the newest member's maximum health.
            _health[^1] = side.Team[^1].MaxHp;
        }

        private static int FirstStanding(BattleSide side)
        {
            for (int slot = 0; slot < side.Team.Count; slot++)
            {
                if (!side.Team[slot].IsFainted) { return slot; }
            }
            // Falls back to slot 0 when every member has fainted.
            return 0;
        }

        private Matched Opening() => new(_state.Id, Side.A, _state.Phase, _state.Turn, 0, SideView.Of(_state[Side.A], true, Book), SideView.Of(_state[Side.B], false, Book));

        private Happened News(IReadOnlyList<BattleEvent> events) => new(events, _state.Phase, _state.Turn, 0);
    }
}
