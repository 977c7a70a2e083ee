/*
 * Holds one creature's screen state, built from its wire view. HP and status can be changed by the
 * narrator, and a private PP count per move is kept next to the received move list.
 */
using System.Collections.Generic;
using Galberio.Core.Contracts;
using Galberio.Wire;

namespace Galberio.Presentation
{
    /// <summary>
    /// One of the creatures present on the battle screen.
    /// </summary>
    public sealed class CreatureOnField
    {
        private readonly int[] _pp;

        internal CreatureOnField(BattleCreatureView view)
        {
            Name = view.Name;
            Species = view.Species;
            Level = view.Level;
            Type1 = view.Type1;
            Type2 = view.Type2;
            MaxHp = view.MaxHp;
            Hp = view.CurrentHp;
            Status = view.Status;
            Moves = view.Moves;

            // PP is copied into a separate array, so Spend changes only this count. A null move
            // list gives an empty array.
            _pp = new int[view.Moves?.Count ?? 0];
            for (var i = 0; i < _pp.Length; i++)
            {
                _pp[i] = view.Moves[i].Pp;
            }
        }

        public string Name { get; }

        public int Species { get; }

        public int Level { get; }

        public TypeId Type1 { get; }

        public TypeId? Type2 { get; }

        public int MaxHp { get; }

        public int Hp { get; internal set; }

        public StatusId? Status { get; internal set; }

        public IReadOnlyList<MoveView> Moves { get; }

        /// <summary>
        /// Only a creature with a move list counts as mine.
        /// </summary>
        public bool IsMine => Moves != null;

        public bool IsFainted => Hp <= 0;

        /// <summary>
        /// Integer percentage, rounded down: Hp 37 of MaxHp 120 gives 3700 / 120 = 30. MaxHp 0
        /// gives 0 rather than a division error.
        /// </summary>
        public int Percent => MaxHp == 0 ? 0 : 100 * Hp / MaxHp;

        /// <summary>
        /// The index is a position in Moves. An index out of range throws.
        /// </summary>
        public int PpOf(int moveIndex) => _pp[moveIndex];

        /// <summary>Takes one PP from a move we know was used; clamped at zero, and untouched if unknown.</summary>
        internal void Spend(MoveId move)
        {
            // Without a move list there is nothing to match, so PP stays as it is.
            if (Moves == null)
            {
                return;
            }

            for (var i = 0; i < Moves.Count; i++)
            {
                // Only the first move whose Id equals the used move's value is charged.
                if (Moves[i].Id == move.Value)
                {
                    _pp[i] = System.Math.Max(0, _pp[i] - 1);
                    return;
                }
            }
        }
    }
}
