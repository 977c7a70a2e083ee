using System.Collections.Generic;
using Galberio.Core.Contracts;
using Galberio.Core.Moves;

namespace Galberio.Core.Battle;

/// <summary>A move's effects, applied after its damage.</summary>
public static class EffectResolver
{
    /// <summary>A creature put to sleep sleeps through one to three of its turns.</summary>
    public const int MinSleepTurns = 1;
    public const int MaxSleepTurns = 3;

    /// <summary>
    /// Applies one effect of a move used by <paramref name="side"/>, drawing from
    /// <paramref name="rng"/> and returning it advanced; the changed state, with the events it
    /// logged counted, comes back in <paramref name="applied"/>. Recoil is not applied here: the
    /// engine applies it through <see cref="ApplyRecoil"/> against the damage dealt.
    /// </summary>
    public static Rng Apply(BattleState state, Side side, MoveEffect effect, Rng rng, List<BattleEvent> log, out BattleState applied)
    {
        applied = state;
        switch (effect)
        {
            case InflictStatus inflict:
            {
                var foe = BattleState.Other(side);
                var target = state[foe].Active;
                // A fainted creature, one already afflicted, or one immune to the status is spared
                // without a draw.
                if (target.IsFainted || target.Status is not null || target.IsImmuneToStatus(inflict.Status)) return rng;
                rng = rng.Chance(inflict.ChancePercent, out var lands);
                if (!lands) return rng;
                int sleep = 0;
                // The engine counts down before it checks, so one more than the turns slept.
                if (inflict.Status == StatusId.Sleep) rng = rng.Between(MinSleepTurns + 1, MaxSleepTurns + 1, out sleep);
                applied = state.WithCreature(foe, target with { Status = inflict.Status, SleepTurnsRemaining = sleep });
                log.Add(Emit.StatusApplied(applied, foe, inflict.Status, ref applied));
                return rng;
            }

            case ChangeStatStage change:
            {
                var who = change.Target == EffectTarget.Self ? side : BattleState.Other(side);
                var target = state[who].Active;
                if (target.IsFainted) return rng;
                rng = rng.Chance(change.ChancePercent, out var lands);
                if (!lands) return rng;
                var stages = target.Stages.Change(change.Stat, change.Delta, out var moved);
                if (moved == 0) return rng;
                applied = state.WithCreature(who, target with { Stages = stages });
                log.Add(Emit.StatStageChanged(applied, who, change.Stat, moved, ref applied));
                return rng;
            }

            case HealPercent heal:
            {
                var self = state[side].Active;
                if (self.IsFainted || self.CurrentHp >= self.MaxHp) return rng;
                var healed = self.WithHealing(System.Math.Max(1, self.MaxHp * heal.PercentOfMaxHp / 100));
                applied = state.WithCreature(side, healed);
                log.Add(Emit.HealingApplied(applied, side, healed.CurrentHp - self.CurrentHp, ref applied));
                return rng;
            }

            default:
                return rng;
        }
    }

    /// <summary>
    /// The attacker takes back <paramref name="percent"/> of the damage it dealt, at least 1 when
    /// it dealt any; nothing when it dealt none.
    /// </summary>
    public static BattleState ApplyRecoil(BattleState state, Side side, int dealt, int percent, List<BattleEvent> log)
    {
        var self = state[side].Active;
        if (dealt <= 0 || percent <= 0 || self.IsFainted) return state;
        int recoil = System.Math.Max(1, dealt * percent / 100);
        var next = state.WithCreature(side, self.WithDamage(recoil));
        log.Add(Emit.DamageDealt(next, side, recoil, Effectiveness.Neutral, critical: false, ref next));
        return next;
    }
}
