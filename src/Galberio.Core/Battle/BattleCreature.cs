/*
 * Holds one creature's battle state as an immutable record, and the damage, healing, PP and switch
 * methods return a changed copy through `with`. From builds the starting state from a stored
 * creature and its species: it computes stats, fills PP from move data, and gathers ability
 * effects and then held-item effects into one passive list. Effective and the immunity checks then
 * read that passive list.
 */
using System.Collections.Generic;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Core.Moves;
using Galberio.Core.Passives;

namespace Galberio.Core.Battle
{
    /// <summary>The runtime state of one creature during a battle (deterministic).</summary>
    public sealed record BattleCreature(
        CreatureId Id, SpeciesId Species, string Name, int Level,
        TypeId Type1, TypeId? Type2, StatBlock Stats,
        IReadOnlyList<MoveId> Moves, IReadOnlyList<int> MovePp,
        int CurrentHp, StatusId? Status, int SleepTurnsRemaining, StageBlock Stages,
        IReadOnlyList<PassiveEffect> Passives,
        bool LethalHitSurvived = false)
    {
        /// <summary>A creature entering a battle: no status, no sleep, no stages.</summary>
        public BattleCreature(CreatureId id, SpeciesId species, string name, int level, TypeId type1, TypeId? type2,
            StatBlock stats, IReadOnlyList<MoveId> moves, IReadOnlyList<int> movePp, int currentHp,
            IReadOnlyList<PassiveEffect> passives)
            : this(id, species, name, level, type1, type2, stats, moves, movePp, currentHp, null, 0, StageBlock.None, passives) { }

        public int MaxHp => Stats.Hp;
        public bool HasPp(int moveIndex) => MovePp[moveIndex] > 0;
        // Once every move is out of PP, any valid move index may still be chosen.
        public bool CanUse(int moveIndex)
            => moveIndex >= 0 && moveIndex < MovePp.Count && (IsOutOfPp || HasPp(moveIndex));
        /// <summary>
        /// An empty move list also counts as out of PP.
        /// </summary>
        public bool IsOutOfPp
        {
            get { foreach (var p in MovePp) if (p > 0) return false; return true; }
        }
        public BattleCreature SpendPp(int moveIndex)
        {
            var pp = new int[MovePp.Count];
            // Only the chosen slot drops by one, floored at 0. For example, [5,0,3] spending slot
            // 1 stays [5,0,3]. A fresh array is built so the earlier record's list is left as it
            // was.
            for (int i = 0; i < pp.Length; i++) pp[i] = i == moveIndex ? System.Math.Max(0, MovePp[i] - 1) : MovePp[i];
            return this with { MovePp = pp };
        }
        public bool IsFainted => CurrentHp <= 0;
        public int Effective(StatId stat)
        {
            int value = StatStage.Apply(Stats[stat], Stages[stat]);
            // Integer math truncates after each step. For example, 101 scaled by 150% gives
            // 15150/100 = 151, and paralysis then halves Speed to 75. Several ScaleOwnStat effects
            // on one stat compound in list order.
            foreach (var p in Passives) if (p is ScaleOwnStat s && s.Stat == stat) value = value * s.Percent / 100;
            if (stat == StatId.Speed && Status == StatusId.Paralysis) value /= 2;
            return value;
        }

        public IEnumerable<T> PassivesOf<T>() where T : PassiveEffect
        {
            foreach (var p in Passives)
                if (p is T t) yield return t;
        }

        public bool IsImmuneTo(TypeId attacking)
        {
            foreach (var p in PassivesOf<ImmuneToType>())
                if (p.Type == attacking) return true;
            return false;
        }
        public bool IsImmuneToStatus(StatusId status)
        {
            foreach (var p in PassivesOf<ImmuneToStatus>())
                if (p.Status is null || p.Status == status) return true;
            return false;
        }

        public BattleCreature WithDamage(int amount)
        {
            // Floored at 0 so overkill still reads as fainted. For example, 12 HP taking 30 leaves
            // 0.
            var hp = CurrentHp - amount; return this with { CurrentHp = hp < 0 ? 0 : hp };
        }
        public BattleCreature WithHealing(int amount)
        {
            // Capped at MaxHp. For example, 40 of 50 healed by 25 gives 50.
            var hp = CurrentHp + amount; return this with { CurrentHp = hp > MaxHp ? MaxHp : hp };
        }
        /// <summary>
        /// Only stages reset; HP, status, sleep counter and PP carry over.
        /// </summary>
        public BattleCreature ResetOnSwitch() => this with { Stages = StageBlock.None };

        /// <summary>Build a battle creature at <paramref name="level"/>: stats derived
        /// from the points, move PP from the move data, and items + ability linked
        /// into the passive pipeline.</summary>
        public static BattleCreature From(Creature creature, Species species, int level, IMoveLookup moves, IPassiveLookup passives)
        {
            var stats = StatCalculator.ComputeAll(species.BaseStats, creature.Points, level);
            var pp = new int[creature.Moves.Count];
            // Each slot starts at the move's full PP from the lookup.
            for (int i = 0; i < pp.Length; i++) pp[i] = moves.Get(creature.Moves[i]).Pp;

            var passive = new List<PassiveEffect>();
            var ability = passives.GetAbility(creature.Ability);
            // Ability effects go in before item effects, and this order decides the sequence in
            // which Effective applies scaling.
            if (ability is not null) passive.AddRange(ability.Effects);
            if (creature.HeldItem is { } heldItem)
            {
                var item = passives.GetItem(heldItem);
                if (item is not null) passive.AddRange(item.Effects);
            }

            // The creature enters at full HP with its stored status kept and the sleep counter at
            // 0.
            return new BattleCreature(creature.Id, species.Id, species.Name, level, species.Type1, species.Type2,
                stats, creature.Moves, pp, stats.Hp, creature.Status, 0, StageBlock.None, passive);
        }
    }
}
