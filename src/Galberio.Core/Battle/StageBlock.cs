using System;
using Galberio.Core.Contracts;
using Galberio.Core.Model;

namespace Galberio.Core.Battle
{
    /// <summary>
    /// Combat stages as a plain value -- one signed step per stat.
    ///
    /// This is NOT `Model.StatStage`: the battle state needs a record struct that compares
    /// and hashes by value and that every change returns a NEW copy of, so a snapshot taken
    /// mid-battle cannot be changed by a later step.
    ///
    /// HP has no stage and no accessor here.
    /// </summary>
    public readonly record struct StageBlock(int Attack, int Defense, int SpAttack, int SpDefense, int Speed)
    {
        /// <summary>All zero -- the stages a battle opens with.</summary>
        public static StageBlock None => default;

        /// <summary>The stage for one stat.</summary>
        /// <exception cref="ArgumentException">HP has no stage.</exception>
        /// <exception cref="ArgumentOutOfRangeException">`stat` names no stage.</exception>
        public int this[StatId stat] => stat switch
        {
            StatId.Attack => Attack,
            StatId.Defense => Defense,
            StatId.SpAttack => SpAttack,
            StatId.SpDefense => SpDefense,
            StatId.Speed => Speed,
            StatId.Hp => throw new ArgumentException("Hp has no stages.", nameof(stat)),
            _ => throw new ArgumentOutOfRangeException(nameof(stat), stat, null),
        };

        /// <summary>
        /// This block with `delta` added to one stage and clamped by `StatStage.Clamp`.
        /// `applied` is the step actually taken -- `0` when the stage is already pinned
        /// at the stop for `delta`'s sign.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">`stat` names no stage.</exception>
        public StageBlock Change(StatId stat, int delta, out int applied)
        {
            // Read through the indexer first, so Hp throws ArgumentException here before any copy
            // is made.
            int before = this[stat];
            int after = StatStage.Clamp(before + delta);
            // Measured after clamping. With the stop one step away, delta 3 gives applied 1, and a
            // stage already at the stop gives 0.
            applied = after - before;

            // `with` returns a copy and never alters this block. The default arm is never reached,
            // since the indexer above already threw for Hp and unknown values.
            return stat switch
            {
                StatId.Attack => this with { Attack = after },
                StatId.Defense => this with { Defense = after },
                StatId.SpAttack => this with { SpAttack = after },
                StatId.SpDefense => this with { SpDefense = after },
                StatId.Speed => this with { Speed = after },
                _ => throw new ArgumentOutOfRangeException(nameof(stat), stat, null),
            };
        }
    }
}
