using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using static Galberio.Core.Moves.MoveSet;

namespace Galberio.Core.Content;

/// <summary>
/// The species the game ships. Each line keeps to its stage-ladder budget, and every species it
/// evolves into is here too.
/// </summary>
public static class Roster
{
    public static readonly IReadOnlyList<Species> All =
    [
        Make(1, "Cindrake", TypeId.Pyre, null, new(80, 95, 75, 90, 70, 90), null, 45,
            [new(1, Cinderfang), new(1, Pyreburst), new(8, Scaldveil), new(14, Cindervow)]),
        Make(2, "Galewhisk", TypeId.Gale, null, new(75, 85, 70, 80, 70, 120), null, 45,
            [new(1, Wingcleave), new(1, Galeblast), new(8, Skysong), new(14, Snapstrike)]),
        Make(3, "Voltgeist", TypeId.Spark, TypeId.Aether, new(85, 60, 80, 100, 100, 75), null, 45,
            [new(1, Voltstrike), new(1, Arcbolt), new(8, Duskbolt), new(14, Aetherdraw)]),
        Make(21, "Sprigling", TypeId.Verdant, null, new(50, 55, 50, 55, 50, 60), new(new SpeciesId(22), 16), 45,
            [new(1, Thornjab), new(1, Snapstrike), new(4, Mend), new(8, Seedspray)]),
        Make(22, "Sprigwarden", TypeId.Verdant, null, new(65, 70, 65, 70, 65, 75), new(new SpeciesId(23), 32), 45,
            [new(1, Bramblerake), new(1, Snapstrike), new(1, Mend), new(16, Grovepulse)]),
        Make(23, "Sprigmonarch", TypeId.Verdant, TypeId.Stone, new(80, 85, 80, 85, 85, 85), null, 45,
            [new(1, Rootlash), new(1, Bloomburst), new(1, Stonebloom), new(32, Snapstrike)]),
        Make(37, "Rifflet", TypeId.Tide, null, new(70, 65, 70, 65, 70, 70), new(new SpeciesId(38), 18), 190,
            [new(1, Foamstrike), new(1, Mistspray), new(3, Snapstrike), new(6, Deepward)]),
        Make(38, "Rifflord", TypeId.Tide, TypeId.Stone, new(85, 80, 90, 80, 85, 80), null, 75,
            [new(1, Undertow), new(1, Cragrend), new(1, Tidewave), new(18, Bulwark)]),
        Make(39, "Duskmite", TypeId.Umbra, null, new(65, 75, 60, 75, 60, 75), new(new SpeciesId(40), 20), 120,
            [new(1, Duskclaw), new(1, Shadewisp), new(4, Torpor), new(7, Snapstrike)]),
        Make(40, "Duskmaw", TypeId.Umbra, null, new(80, 95, 75, 90, 75, 85), null, 45,
            [new(1, Shadowrend), new(1, Umbralgaze), new(1, Eclipsecall), new(20, Torpor)]),
    ];

    private static readonly Dictionary<SpeciesId, Species> ById = All.ToDictionary(s => s.Id);

    /// <summary>The species with this id.</summary>
    /// <exception cref="KeyNotFoundException">The roster holds no such species.</exception>
    public static Species Get(SpeciesId id) => ById[id];

    /// <summary>
    /// A spread for a species that has none written: the full 252 in its better attacking stat and
    /// in Speed, and the 6 left in HP.
    /// </summary>
    public static StatBlock SuggestedPoints(Species species) =>
        species.BaseStats.Attack >= species.BaseStats.SpAttack
            ? new StatBlock(6, 252, 0, 0, 0, 252)
            : new StatBlock(6, 0, 0, 252, 0, 252);

    private static Species Make(int id, string name, TypeId type1, TypeId? type2, StatBlock stats,
        EvolutionRule? evolves, int catchRate, LearnEntry[] learnset) =>
        new(new SpeciesId(id), name, type1, type2, stats, learnset, evolves, catchRate, Rarity.Common);
}
