/*
 * Holds the battle screen's state, seeded once from the Matched message. The properties with
 * internal setters are then updated by BattleNarrator as events are read. Of, Active and At route
 * a Side to this player's SideOnField or the other one.
 */
using Galberio.Core.Contracts;
using Galberio.Wire;

namespace Galberio.Presentation
{
    /// <summary>
    /// The battle screen's data.
    /// </summary>
    public sealed class BattleView
    {
        public BattleView(Matched matched)
        {
            Battle = matched.Battle;
            Me = matched.You;
            Turn = matched.Turn;
            Phase = matched.Phase;
            Mine = new SideOnField(matched.Yours);
            Theirs = new SideOnField(matched.Theirs);
            DeadlineMs = matched.DeadlineMs;
        }

        public BattleId Battle { get; }

        public Side Me { get; }

        /// <summary>
        /// Any side other than A gives A as the foe.
        /// </summary>
        public Side Foe => Me == Side.A ? Side.B : Side.A;

        public int Turn { get; internal set; }

        public BattlePhase Phase { get; internal set; }

        /// <summary>
        /// The deadline the server reported, in milliseconds.
        /// </summary>
        public int DeadlineMs { get; internal set; }

        public SideOnField Mine { get; }

        public SideOnField Theirs { get; }

        public bool IsOver { get; internal set; }

        public Side? Winner { get; internal set; }

        public EndReason? Reason { get; internal set; }

        /// <summary>
        /// Any side that is not Me maps to Theirs.
        /// </summary>
        public SideOnField Of(Side side) => side == Me ? Mine : Theirs;

        public CreatureOnField Active(Side side) => Of(side).Active;

        /// <summary>
        /// The slot indexes Team directly, so a slot outside the team throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public CreatureOnField At(Side side, int slot) => Of(side).Team[slot];
    }
}
