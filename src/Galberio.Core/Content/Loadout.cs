using System;
using System.Collections.Generic;
using Galberio.Core.Battle;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Core.Moves;
using Galberio.Core.Passives;

namespace Galberio.Core.Content;

/// <summary>
/// All battle entry flows through this class: the builders are
/// public and the passive loadout is resolved here, in one place.
/// This is pure content assembly.
/// </summary>
public static class Loadout
{
    /// <summary>
    /// Per-canonical-line {ability, item} pairs, keyed by the id of
    /// the line's final species. Every earlier stage of a line shares
    /// the final's pair (see <see cref="ByLine"/>).
    /// </summary>
    public static readonly IReadOnlyDictionary<int, (AbilityId Ability, ItemId Item)> ForSpecies =
        new Dictionary<int, (AbilityId, ItemId)>
        {
            [1] = (PassiveSet.Ferocity, PassiveSet.LifelineCord),
            [2] = (PassiveSet.Quickening, PassiveSet.Bloodstone),
            [3] = (PassiveSet.Purity, PassiveSet.Vitalroot),
            [4] = (PassiveSet.Stonehide, PassiveSet.Warhand),
            [5] = (PassiveSet.Menace, PassiveSet.Vitalroot),
            [6] = (PassiveSet.Frostward, PassiveSet.Wardstone),
            [7] = (PassiveSet.Untethered, PassiveSet.Vitalroot),
            [8] = (PassiveSet.Quickening, PassiveSet.LifelineCord),
            [9] = (PassiveSet.Ferocity, PassiveSet.LifelineCord),
            [10] = (PassiveSet.Menace, PassiveSet.Bloodstone),
            [11] = (PassiveSet.Untethered, PassiveSet.Windstep),
            [12] = (PassiveSet.Stonehide, PassiveSet.Vitalroot),

            [38] = (PassiveSet.Stonehide, PassiveSet.Vitalroot),
            [40] = (PassiveSet.Purity, PassiveSet.Windstep),
            [42] = (PassiveSet.Ferocity, PassiveSet.Warhand),
            [44] = (PassiveSet.Menace, PassiveSet.Wardstone),
            [53] = (PassiveSet.Stonehide, PassiveSet.Warhand),
            [56] = (PassiveSet.Quickening, PassiveSet.LifelineCord),
            [59] = (PassiveSet.Frostward, PassiveSet.Vitalroot),
            [61] = (PassiveSet.Ferocity, PassiveSet.Bloodstone),
            [64] = (PassiveSet.Untethered, PassiveSet.Windstep),
            [67] = (PassiveSet.Menace, PassiveSet.Vitalroot),
            [70] = (PassiveSet.Purity, PassiveSet.Wardstone),
            [72] = (PassiveSet.Quickening, PassiveSet.Purebrand),
            [75] = (PassiveSet.Ferocity, PassiveSet.Warhand),
            [78] = (PassiveSet.Purity, PassiveSet.Vitalroot),
            [81] = (PassiveSet.Stonehide, PassiveSet.Vitalroot),
            [83] = (PassiveSet.Quickening, PassiveSet.Bloodstone),
            [86] = (PassiveSet.Quickening, PassiveSet.Windstep),
            [89] = (PassiveSet.Menace, PassiveSet.Warhand),
            [92] = (PassiveSet.Untethered, PassiveSet.Wardstone),
            [95] = (PassiveSet.Frostward, PassiveSet.Purebrand),
            [98] = (PassiveSet.Quickening, PassiveSet.Windstep),
            [101] = (PassiveSet.Menace, PassiveSet.Bloodstone),
            [104] = (PassiveSet.Quickening, PassiveSet.LifelineCord),
            [107] = (PassiveSet.Stonehide, PassiveSet.Vitalroot),
            [110] = (PassiveSet.Ferocity, PassiveSet.Warhand),
            [113] = (PassiveSet.Untethered, PassiveSet.Purebrand),
            [116] = (PassiveSet.Purity, PassiveSet.Wardstone),
            [119] = (PassiveSet.Stonehide, PassiveSet.Vitalroot),
            [122] = (PassiveSet.Quickening, PassiveSet.Bloodstone),
            [125] = (PassiveSet.Frostward, PassiveSet.Wardstone),
            [128] = (PassiveSet.Untethered, PassiveSet.Windstep),
            [130] = (PassiveSet.Menace, PassiveSet.Vitalroot),
            [133] = (PassiveSet.Ferocity, PassiveSet.LifelineCord),
            [136] = (PassiveSet.Ferocity, PassiveSet.Warhand),
            [139] = (PassiveSet.Stonehide, PassiveSet.Vitalroot),
            [142] = (PassiveSet.Purity, PassiveSet.Purebrand),
            [45] = (PassiveSet.Stonehide, PassiveSet.Warhand),
            [46] = (PassiveSet.Quickening, PassiveSet.LifelineCord),
            [47] = (PassiveSet.Frostward, PassiveSet.Wardstone),
            [48] = (PassiveSet.Ferocity, PassiveSet.Bloodstone),
            [49] = (PassiveSet.Untethered, PassiveSet.Windstep),
            [50] = (PassiveSet.Purity, PassiveSet.Vitalroot),

            [143] = (PassiveSet.Frostward, PassiveSet.Wardstone),
            [144] = (PassiveSet.Ferocity, PassiveSet.Warhand),
            [145] = (PassiveSet.Purity, PassiveSet.Vitalroot),
            [146] = (PassiveSet.Menace, PassiveSet.Bloodstone),
            [147] = (PassiveSet.Quickening, PassiveSet.Windstep),
            [148] = (PassiveSet.Stonehide, PassiveSet.Vitalroot),
            [149] = (PassiveSet.Untethered, PassiveSet.LifelineCord),
            [150] = (PassiveSet.Frostward, PassiveSet.Purebrand),
        };

    private static readonly IReadOnlyDictionary<int, (AbilityId Ability, ItemId Item)> ByLine = ResolveLines();

    /// <summary>
    /// Builds the table once, at type initialization, from the evolution rows of Roster.All. A
    /// row whose final species has no entry in ForSpecies is left out, so TryFor returns false for
    /// every stage of that line.
    /// </summary>
    private static Dictionary<int, (AbilityId, ItemId)> ResolveLines()
    {
        var map = new Dictionary<int, (AbilityId, ItemId)>();
        foreach (var row in EvolutionLine.Resolve(Roster.All))
        {
            Species s = row.Species;
            // Follows EvolvesTo until a species has none, so a baby maps straight to the final's
            // pair rather than to its middle stage's. The walk does not end if an evolution chain
            // ever loops back on itself.
            while (s.EvolvesTo is { } r)
                s = Roster.Get(r.Into); // baby and every middle stage share the final's pair
            // Only final species are looked up here. An entry in ForSpecies for an earlier stage
            // is never matched this way, because the walk never stops on a species that still
            // evolves.
            if (ForSpecies.TryGetValue(s.Id.Value, out var e))
                map[row.Species.Id.Value] = e;
        }

        return map;
    }

    /// <summary>The line's {ability, item}; false for species with no loadout entry.</summary>
    public static bool TryFor(Species species, out (AbilityId Ability, ItemId Item) loadout)
    {
        return ByLine.TryGetValue(species.Id.Value, out loadout);
    }

    /// <summary>
    /// The line's passive effects (ability + item composed), or empty
    /// when the line has no loadout entry.
    /// </summary>
    public static IReadOnlyList<PassiveEffect> PassivesFor(Species species)
    {
        // Unlike the sheet overload, this one uses the line's own item.
        return TryFor(species, out var e) ? Passives(e.Ability, e.Item) : Array.Empty<PassiveEffect>();
    }

    /// <summary>
    /// Sheet path: the line's ability with the sheet entry's item, or
    /// no item when the entry carries none; empty when the line has
    /// no loadout entry.
    /// </summary>
    public static IReadOnlyList<PassiveEffect> PassivesFor(Species species, ItemId? item)
    {
        if (!TryFor(species, out var e))
            return Array.Empty<PassiveEffect>();

        // A sheet entry with no item gets NoItem, so the line's item from ForSpecies is not used
        // on this path. Only the ability comes from the line.
        return Passives(e.Ability, item ?? PassiveSet.NoItem);
    }

    private static IReadOnlyList<PassiveEffect> Passives(AbilityId ability, ItemId item)
    {
        var passives = new List<PassiveEffect>();
        // Ability effects go in before item effects. The list keeps that order for whatever reads
        // it.
        passives.AddRange(PassiveSet.GetAbility(ability).Effects);
        passives.AddRange(PassiveSet.GetItem(item).Effects);
        return passives;
    }

    /// <summary>
    /// One base species + its points line → a battle combatant at
    /// level <paramref name="level"/>. Moves come off the learnset in
    /// authored order, capped at 4. The passive loadout is resolved
    /// here, the single internal path.
    /// </summary>
    public static BattleCreature Combatant(Species species, StatBlock points, IMoveLookup lookup, int level)
    {
        var stats = StatCalculator.ComputeAll(species.BaseStats, points, level);
        // Takes the first four learnset entries in their order. A species with an empty learnset
        // yields a combatant with no moves.
        int n = Math.Min(4, species.Learnset.Count);
        var moves = new MoveId[n];
        var pp = new int[n];

        for (int i = 0; i < n; i++)
        {
            moves[i] = species.Learnset[i].Move;
            // Each move starts with the full Pp its lookup gives, one slot per move in the same
            // order.
            pp[i] = lookup.Get(moves[i]).Pp;
        }

        return new BattleCreature(
            new CreatureId(Guid.NewGuid()),
            species.Id, species.Name, level,
            species.Type1, species.Type2,
            stats, moves, pp, stats.Hp,
            passives: PassivesFor(species));
    }

    /// <summary>
    /// One sheet entry → a combatant at level <paramref name="level"/>.
    /// The sheet's own moves and points build the creature; its item
    /// (if any) joins the line's ability.
    /// </summary>
    public static BattleCreature Combatant(SheetEntry entry, Species species, IMoveLookup lookup, int level)
    {
        var stats = StatCalculator.ComputeAll(species.BaseStats, entry.Points, level);
        // The sheet's move list is used as it stands, with no cap at four here, unlike the
        // learnset path.
        var moves = new MoveId[entry.Moves.Count];
        var pp = new int[entry.Moves.Count];

        for (int i = 0; i < moves.Length; i++)
        {
            moves[i] = entry.Moves[i];
            pp[i] = lookup.Get(moves[i]).Pp;
        }

        return new BattleCreature(
            new CreatureId(Guid.NewGuid()),
            species.Id, species.Name, level,
            species.Type1, species.Type2,
            stats, moves, pp, stats.Hp,
            passives: PassivesFor(species, entry.Item));
    }

    /// <summary>A sheet → a resolved side (leader = 0, order preserved).</summary>
    public static BattleSide Side(TeamSheet sheet, Func<SpeciesId, Species> species, IMoveLookup lookup, int level)
    {
        var party = new BattleCreature[sheet.Party.Count];

        for (int i = 0; i < sheet.Party.Count; i++)
        {
            var entry = sheet.Party[i];
            // The caller's function resolves each entry's species. Party order follows the sheet,
            // so index 0 is the leader.
            party[i] = Combatant(entry, species(entry.Species), lookup, level);
        }

        return new BattleSide(party);
    }

    /// <summary>A team of species + a points-per-species function → a side.</summary>
    public static BattleSide Side(IReadOnlyList<Species> team, Func<Species, StatBlock> points, IMoveLookup lookup, int level)
    {
        var party = new BattleCreature[team.Count];

        for (int i = 0; i < team.Count; i++)
            party[i] = Combatant(team[i], points(team[i]), lookup, level);

        return new BattleSide(party);
    }
}
