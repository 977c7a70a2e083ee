using System.Collections.Generic;
using Galberio.Core.Battle;
using Galberio.Core.Moves;

namespace Galberio.Wire;

/// <summary>
/// One side as serialized to a frontend: Active indexes
/// into Team.
/// </summary>
public sealed record SideView(int Active, IReadOnlyList<BattleCreatureView> Team)
{
    /// <summary>
    /// The serializable snapshot of one side. own marks the viewer's
    /// side; only its moves are revealed.
    /// </summary>
    public static SideView Of(BattleSide side, bool own, IMoveLookup moves)
    {
        var team = new List<BattleCreatureView>(side.Team.Count);
        foreach (var c in side.Team)
        {
            // Every member gets the same own flag, so an opponent's whole team carries null Moves.
            team.Add(BattleCreatureView.Of(c, own, moves));
        }

        // Team keeps side.Team's order, so ActiveIndex still names the same creature.
        return new SideView(side.ActiveIndex, team);
    }
}
