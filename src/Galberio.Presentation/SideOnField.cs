/*
 * Holds one side's team as CreatureOnField objects, with the team slot of the creature now in
 * play.
 */
using System.Collections.Generic;
using Galberio.Wire;

namespace Galberio.Presentation
{
    /// <summary>
    /// A side as the screen shows it.
    /// </summary>
    public sealed class SideOnField
    {
        internal SideOnField(SideView view)
        {
            // Creatures are added in the wire team's order, so slot numbers from the server match
            // Team positions.
            var team = new List<CreatureOnField>(view.Team.Count);
            foreach (BattleCreatureView creature in view.Team)
            {
                team.Add(new CreatureOnField(creature));
            }

            Team = team;
            ActiveIndex = view.Active;
        }

        public IReadOnlyList<CreatureOnField> Team { get; }

        public int ActiveIndex { get; internal set; }

        /// <summary>
        /// Read fresh on each access, so setting ActiveIndex changes Active at once.
        /// </summary>
        public CreatureOnField Active => Team[ActiveIndex];
    }
}
