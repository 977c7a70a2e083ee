using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Contracts;

namespace Galberio.Core.Moves;

/// <summary>
/// The authored move table: the roster's moves plus the attack grid. One place names every power,
/// accuracy, PP and effect, so balance is a one-file read; the int ids are the catalog's stable
/// codes, and the gaps between blocks are room for later additions.
/// </summary>
public static class MoveSet
{
    // The grid's baseline numbers: full accuracy, the standard pool.
    private const int BaselineAccuracy = 100;
    /// <summary>
    /// Every grid attack gets this pool through Attack, so changing it retunes all 48 grid cells at
    /// once.
    /// </summary>
    private const int BaselinePp = 15;

    // Each type's signature move sits one notch above its plain grid row and keeps a short pool.
    private static readonly int SignaturePower = PowerOf(MoveTier.Middling);
    /// <summary>
    /// Signature moves use this instead of BaselinePp, so they run out sooner than grid attacks (10
    /// uses against 15).
    /// </summary>
    private const int SignaturePp = 10;

    // Mend's healing: 35% of max HP (the healing side of the HealPercent adapter).
    public const int MendPercent = 35;

    /// <summary>
    /// Ids 1–20 are the roster's moves. Ids 1–16 double as the Greater cells of the grid, so changing
    /// one of these moves' power or effects moves it out of the grid.
    /// </summary>
    public static readonly MoveId Cinderfang = new(1);
    public static readonly MoveId Undertow = new(2);
    public static readonly MoveId Rootlash = new(3);
    public static readonly MoveId Boulderfall = new(4);
    public static readonly MoveId Wingcleave = new(5);
    public static readonly MoveId Voltstrike = new(6);
    public static readonly MoveId Shadowrend = new(7);
    public static readonly MoveId Spiritblade = new(8);
    public static readonly MoveId Pyreburst = new(9);
    public static readonly MoveId Tidewave = new(10);
    public static readonly MoveId Bloomburst = new(11);
    public static readonly MoveId Geopulse = new(12);
    public static readonly MoveId Galeblast = new(13);
    public static readonly MoveId Arcbolt = new(14);
    public static readonly MoveId Umbralgaze = new(15);
    public static readonly MoveId Aetherbeam = new(16);
    public static readonly MoveId Torpor = new(17);
    public static readonly MoveId Bulwark = new(18);
    public static readonly MoveId Mend = new(19);
    public static readonly MoveId Snapstrike = new(20);

    // --- The attack grid: one per (type, Physical/Special, power tier), at canonical power,
    // 100% accuracy, 15 PP.
    public static readonly MoveId Emberjab = new(101);       // Pyre, Physical, Lesser
    /// <summary>
    /// The Middling block uses ids 2xx and the Lesser block ids 1xx, with the last two digits
    /// matching the Greater move's id. So 101/201/1 form Pyre Physical, and 116/216/16 form Aether
    /// Special.
    /// </summary>
    public static readonly MoveId Scorchclaw = new(201);     // Pyre, Physical, Middling
    // Cinderfang (1) is Pyre, Physical, Greater.
    public static readonly MoveId Foamstrike = new(102);     // Tide, Physical, Lesser
    public static readonly MoveId Tidegrip = new(202);        // Tide, Physical, Middling
    // Undertow (2) is Tide, Physical, Greater.
    public static readonly MoveId Thornjab = new(103);       // Verdant, Physical, Lesser
    public static readonly MoveId Bramblerake = new(203);    // Verdant, Physical, Middling
    // Rootlash (3) is Verdant, Physical, Greater.
    public static readonly MoveId Shalestrike = new(104);    // Stone, Physical, Lesser
    public static readonly MoveId Cragbreaker = new(204);    // Stone, Physical, Middling
    // Boulderfall (4) is Stone, Physical, Greater.
    public static readonly MoveId Featherslash = new(105);   // Gale, Physical, Lesser
    public static readonly MoveId Talonsweep = new(205);     // Gale, Physical, Middling
    // Wingcleave (5) is Gale, Physical, Greater.
    public static readonly MoveId Sparkjolt = new(106);      // Spark, Physical, Lesser
    public static readonly MoveId Ionfang = new(206);        // Spark, Physical, Middling
    // Voltstrike (6) is Spark, Physical, Greater.
    public static readonly MoveId Duskclaw = new(107);       // Umbra, Physical, Lesser
    public static readonly MoveId Nightrake = new(207);      // Umbra, Physical, Middling
    // Shadowrend (7) is Umbra, Physical, Greater.
    public static readonly MoveId Runeflick = new(108);      // Aether, Physical, Lesser
    public static readonly MoveId Sigilstrike = new(208);    // Aether, Physical, Middling
    // Spiritblade (8) is Aether, Physical, Greater.
    public static readonly MoveId Emberwisp = new(109);      // Pyre, Special, Lesser
    public static readonly MoveId Kindleflare = new(209);    // Pyre, Special, Middling
    // Pyreburst (9) is Pyre, Special, Greater.
    public static readonly MoveId Mistspray = new(110);      // Tide, Special, Lesser
    public static readonly MoveId Brinelance = new(210);     // Tide, Special, Middling
    // Tidewave (10) is Tide, Special, Greater.
    public static readonly MoveId Seedspray = new(111);      // Verdant, Special, Lesser
    public static readonly MoveId Grovepulse = new(211);     // Verdant, Special, Middling
    // Bloomburst (11) is Verdant, Special, Greater.
    public static readonly MoveId Gritwave = new(112);       // Stone, Special, Lesser
    public static readonly MoveId Slatequake = new(212);     // Stone, Special, Middling
    // Geopulse (12) is Stone, Special, Greater.
    public static readonly MoveId Windrift = new(113);       // Gale, Special, Lesser
    public static readonly MoveId Squallcry = new(213);      // Gale, Special, Middling
    // Galeblast (13) is Gale, Special, Greater.
    public static readonly MoveId Glimmerarc = new(114);     // Spark, Special, Lesser
    public static readonly MoveId Voltcascade = new(214);    // Spark, Special, Middling
    // Arcbolt (14) is Spark, Special, Greater.
    public static readonly MoveId Shadewisp = new(115);      // Umbra, Special, Lesser
    public static readonly MoveId Voidglimmer = new(215);    // Umbra, Special, Middling
    // Umbralgaze (15) is Umbra, Special, Greater.
    public static readonly MoveId Glowmote = new(116);       // Aether, Special, Lesser
    public static readonly MoveId Auraflux = new(216);       // Aether, Special, Middling
    // Aetherbeam (16) is Aether, Special, Greater.

    // Comeback: the deliberately off-grid move.
    public static readonly MoveId Lastbreath = new(99);

    // The 14 type-signature moves: one-offs off the baseline grid with an effect;
    // the attacking ones sit one notch above it (Middling attack power). All keep the short PP pool.
    public static readonly MoveId Slagward = new(301);       // Pyre, Physical: Defense +1 (self).
    /// <summary>
    /// The numbers in these trailing notes are descriptions only. The entries in All are what the
    /// game actually uses, so check them there when the two differ.
    /// </summary>
    public static readonly MoveId Thornhymn = new(302);      // Verdant, Special: Sp.Def −1.
    public static readonly MoveId Aetherdraw = new(303);     // Aether, Special: heal 20%.
    public static readonly MoveId Cindervow = new(304);      // Pyre, Physical: Attack +1 (self).
    public static readonly MoveId Ebbcall = new(305);        // Tide, Special: Speed −1.
    /// <summary>
    /// This is the one signature move with power 0. Its 85% is the move's accuracy, while the
    /// status itself applies at 100 once the move hits.
    /// </summary>
    public static readonly MoveId Runeblight = new(306);     // Aether, Status: inflict Poison, 85% accuracy.
    public static readonly MoveId Scaldveil = new(307);      // Pyre, Special: inflict Burn 30%.
    public static readonly MoveId Rootsurge = new(308);      // Verdant, Physical: Speed +1 (self).
    public static readonly MoveId Deepward = new(309);       // Tide, Status: Sp.Def +2 (self).
    public static readonly MoveId Cragrend = new(310);       // Stone, Physical: Defense −1.
    public static readonly MoveId Skysong = new(311);        // Gale, Special: Sp.Atk +1 (self).
    /// <summary>
    /// This move reuses MendPercent, so changing Mend's healing changes this move's healing too.
    /// </summary>
    public static readonly MoveId Stonebloom = new(312);     // Verdant, Status: heal 35% + Defense +1 (self).
    public static readonly MoveId Duskbolt = new(313);       // Spark, Special: inflict Paralysis 30%.
    /// <summary>
    /// As with Runeblight, the 90% is the move's accuracy, and the status applies at 100.
    /// </summary>
    public static readonly MoveId Eclipsecall = new(314);    // Umbra, Status: inflict Rime, 90% accuracy.

    /// <summary>
    /// The attack-power tier curve: Lesser 50 / Middling 65 / Greater 80.
    /// The one place the curve's numbers live.
    /// </summary>
    public static int PowerOf(MoveTier tier) => tier switch
    {
        MoveTier.Lesser => 50,
        MoveTier.Middling => 65,
        _ => 80,
    };

    /// <summary>
    /// Every move the game has. Selectable excludes the forced Comeback move.
    /// </summary>
    public static readonly IReadOnlyList<Move> All =
    [
        // The attack grid: Physical then Special, each in type order Pyre, Tide,
        // Verdant, Stone, Gale, Spark, Umbra, Aether; each type Lesser/Middling/Greater.
        Attack(Emberjab, "Emberjab", TypeId.Pyre, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Scorchclaw, "Scorchclaw", TypeId.Pyre, MoveCategory.Physical, MoveTier.Middling),
        Attack(Cinderfang, "Cinderfang", TypeId.Pyre, MoveCategory.Physical, MoveTier.Greater),
        Attack(Foamstrike, "Foamstrike", TypeId.Tide, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Tidegrip, "Tidegrip", TypeId.Tide, MoveCategory.Physical, MoveTier.Middling),
        Attack(Undertow, "Undertow", TypeId.Tide, MoveCategory.Physical, MoveTier.Greater),
        Attack(Thornjab, "Thornjab", TypeId.Verdant, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Bramblerake, "Bramblerake", TypeId.Verdant, MoveCategory.Physical, MoveTier.Middling),
        Attack(Rootlash, "Rootlash", TypeId.Verdant, MoveCategory.Physical, MoveTier.Greater),
        Attack(Shalestrike, "Shalestrike", TypeId.Stone, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Cragbreaker, "Cragbreaker", TypeId.Stone, MoveCategory.Physical, MoveTier.Middling),
        Attack(Boulderfall, "Boulderfall", TypeId.Stone, MoveCategory.Physical, MoveTier.Greater),
        Attack(Featherslash, "Featherslash", TypeId.Gale, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Talonsweep, "Talonsweep", TypeId.Gale, MoveCategory.Physical, MoveTier.Middling),
        Attack(Wingcleave, "Wingcleave", TypeId.Gale, MoveCategory.Physical, MoveTier.Greater),
        Attack(Sparkjolt, "Sparkjolt", TypeId.Spark, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Ionfang, "Ionfang", TypeId.Spark, MoveCategory.Physical, MoveTier.Middling),
        Attack(Voltstrike, "Voltstrike", TypeId.Spark, MoveCategory.Physical, MoveTier.Greater),
        Attack(Duskclaw, "Duskclaw", TypeId.Umbra, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Nightrake, "Nightrake", TypeId.Umbra, MoveCategory.Physical, MoveTier.Middling),
        Attack(Shadowrend, "Shadowrend", TypeId.Umbra, MoveCategory.Physical, MoveTier.Greater),
        Attack(Runeflick, "Runeflick", TypeId.Aether, MoveCategory.Physical, MoveTier.Lesser),
        Attack(Sigilstrike, "Sigilstrike", TypeId.Aether, MoveCategory.Physical, MoveTier.Middling),
        Attack(Spiritblade, "Spiritblade", TypeId.Aether, MoveCategory.Physical, MoveTier.Greater),
        Attack(Emberwisp, "Emberwisp", TypeId.Pyre, MoveCategory.Special, MoveTier.Lesser),
        Attack(Kindleflare, "Kindleflare", TypeId.Pyre, MoveCategory.Special, MoveTier.Middling),
        Attack(Pyreburst, "Pyreburst", TypeId.Pyre, MoveCategory.Special, MoveTier.Greater),
        Attack(Mistspray, "Mistspray", TypeId.Tide, MoveCategory.Special, MoveTier.Lesser),
        Attack(Brinelance, "Brinelance", TypeId.Tide, MoveCategory.Special, MoveTier.Middling),
        Attack(Tidewave, "Tidewave", TypeId.Tide, MoveCategory.Special, MoveTier.Greater),
        Attack(Seedspray, "Seedspray", TypeId.Verdant, MoveCategory.Special, MoveTier.Lesser),
        Attack(Grovepulse, "Grovepulse", TypeId.Verdant, MoveCategory.Special, MoveTier.Middling),
        Attack(Bloomburst, "Bloomburst", TypeId.Verdant, MoveCategory.Special, MoveTier.Greater),
        Attack(Gritwave, "Gritwave", TypeId.Stone, MoveCategory.Special, MoveTier.Lesser),
        Attack(Slatequake, "Slatequake", TypeId.Stone, MoveCategory.Special, MoveTier.Middling),
        Attack(Geopulse, "Geopulse", TypeId.Stone, MoveCategory.Special, MoveTier.Greater),
        Attack(Windrift, "Windrift", TypeId.Gale, MoveCategory.Special, MoveTier.Lesser),
        Attack(Squallcry, "Squallcry", TypeId.Gale, MoveCategory.Special, MoveTier.Middling),
        Attack(Galeblast, "Galeblast", TypeId.Gale, MoveCategory.Special, MoveTier.Greater),
        Attack(Glimmerarc, "Glimmerarc", TypeId.Spark, MoveCategory.Special, MoveTier.Lesser),
        Attack(Voltcascade, "Voltcascade", TypeId.Spark, MoveCategory.Special, MoveTier.Middling),
        Attack(Arcbolt, "Arcbolt", TypeId.Spark, MoveCategory.Special, MoveTier.Greater),
        Attack(Shadewisp, "Shadewisp", TypeId.Umbra, MoveCategory.Special, MoveTier.Lesser),
        Attack(Voidglimmer, "Voidglimmer", TypeId.Umbra, MoveCategory.Special, MoveTier.Middling),
        Attack(Umbralgaze, "Umbralgaze", TypeId.Umbra, MoveCategory.Special, MoveTier.Greater),
        Attack(Glowmote, "Glowmote", TypeId.Aether, MoveCategory.Special, MoveTier.Lesser),
        Attack(Auraflux, "Auraflux", TypeId.Aether, MoveCategory.Special, MoveTier.Middling),
        Attack(Aetherbeam, "Aetherbeam", TypeId.Aether, MoveCategory.Special, MoveTier.Greater),
        // The roster's own moves: Snapstrike keeps its +1 priority. They sit off the grid.
        new Move(Torpor, "Torpor", TypeId.Umbra, MoveCategory.Status, 0, 75, 10, 0,
            [new InflictStatus(StatusId.Sleep, 100)]),
        new Move(Bulwark, "Bulwark", TypeId.Stone, MoveCategory.Status, 0, Move.NeverMisses, 10, 0,
            [new ChangeStatStage(EffectTarget.Self, StatId.Defense, +2, 100)]),
        new Move(Mend, "Mend", TypeId.Verdant, MoveCategory.Status, 0, Move.NeverMisses, 10, 0,
            [new HealPercent(MendPercent)]),
        new Move(Snapstrike, "Snapstrike", TypeId.Gale, MoveCategory.Physical, 40, 100, 20, 1),
        // The 14 type-signature moves: attacks one notch above the grid (attack power
        // SignaturePower) with an effect, short PP.
        new Move(Slagward, "Slagward", TypeId.Pyre, MoveCategory.Physical, SignaturePower, 100,
            SignaturePp, 0, [new ChangeStatStage(EffectTarget.Self, StatId.Defense, +1, 100)]),
        new Move(Thornhymn, "Thornhymn", TypeId.Verdant, MoveCategory.Special, SignaturePower, 100,
            SignaturePp, 0, [new ChangeStatStage(EffectTarget.Opponent, StatId.SpDefense, -1, 100)]),
        new Move(Aetherdraw, "Aetherdraw", TypeId.Aether, MoveCategory.Special, SignaturePower, 100,
            SignaturePp, 0, [new HealPercent(20)]),
        new Move(Cindervow, "Cindervow", TypeId.Pyre, MoveCategory.Physical, SignaturePower, 100,
            SignaturePp, 0, [new ChangeStatStage(EffectTarget.Self, StatId.Attack, +1, 100)]),
        new Move(Ebbcall, "Ebbcall", TypeId.Tide, MoveCategory.Special, SignaturePower, 100,
            SignaturePp, 0, [new ChangeStatStage(EffectTarget.Opponent, StatId.Speed, -1, 100)]),
        new Move(Runeblight, "Runeblight", TypeId.Aether, MoveCategory.Status, 0, 85,
            SignaturePp, 0, [new InflictStatus(StatusId.Poison, 100)]),
        new Move(Scaldveil, "Scaldveil", TypeId.Pyre, MoveCategory.Special, SignaturePower, 100,
            SignaturePp, 0, [new InflictStatus(StatusId.Burn, 30)]),
        new Move(Rootsurge, "Rootsurge", TypeId.Verdant, MoveCategory.Physical, SignaturePower, 100,
            SignaturePp, 0, [new ChangeStatStage(EffectTarget.Self, StatId.Speed, +1, 100)]),
        new Move(Deepward, "Deepward", TypeId.Tide, MoveCategory.Status, 0, Move.NeverMisses, SignaturePp, 0,
            [new ChangeStatStage(EffectTarget.Self, StatId.SpDefense, +2, 100)]),
        new Move(Cragrend, "Cragrend", TypeId.Stone, MoveCategory.Physical, SignaturePower, 100,
            SignaturePp, 0, [new ChangeStatStage(EffectTarget.Opponent, StatId.Defense, -1, 100)]),
        new Move(Skysong, "Skysong", TypeId.Gale, MoveCategory.Special, SignaturePower, 100,
            SignaturePp, 0, [new ChangeStatStage(EffectTarget.Self, StatId.SpAttack, +1, 100)]),
        new Move(Stonebloom, "Stonebloom", TypeId.Verdant, MoveCategory.Status, 0, Move.NeverMisses, SignaturePp, 0,
            [new HealPercent(MendPercent), new ChangeStatStage(EffectTarget.Self, StatId.Defense, +1, 100)]),
        new Move(Duskbolt, "Duskbolt", TypeId.Spark, MoveCategory.Special, SignaturePower, 100,
            SignaturePp, 0, [new InflictStatus(StatusId.Paralysis, 30)]),
        new Move(Eclipsecall, "Eclipsecall", TypeId.Umbra, MoveCategory.Status, 0, 90,
            SignaturePp, 0, [new InflictStatus(StatusId.Rime, 100)]),
        new Move(Lastbreath, "Lastbreath", TypeId.Pyre, MoveCategory.Physical, 50, Move.NeverMisses, 1, 0,
            [new RecoilPercent(25)], SelfFaintsOnHit: true)
    ];

    /// <summary>The moves a player may select — everything except Comeback.</summary>
    public static readonly IReadOnlyList<Move> Selectable = All.Where(m => !m.Id.Equals(Lastbreath)).ToArray();

    /// <summary>
    /// A baseline grid attack: 100% accuracy, 15 PP, the tier's power, priority 0
    /// and no effect.
    /// </summary>
    private static Move Attack(MoveId id, string name, TypeId type, MoveCategory category, MoveTier tier)
        => new(id, name, type, category, PowerOf(tier), BaselineAccuracy, BaselinePp, 0);

    /// <summary>
    /// Built from All at type initialization, so it must stay below All in the file: static
    /// initializers run in textual order, and above it All would still be null. ToDictionary throws
    /// on a repeated id, so two moves sharing a MoveId fail the whole type's initialization rather
    /// than one shadowing the other.
    /// </summary>
    private static readonly Dictionary<MoveId, Move> ById = All.ToDictionary(m => m.Id);

    /// <summary>The move with this id.</summary>
    public static Move Get(MoveId id) => ById[id];

    /// <summary>True when the table holds a move with this id.</summary>
    public static bool TryGet(MoveId id, out Move move) => ById.TryGetValue(id, out move!);

    // The grid as a lookup: cell = (type, category, tier) -> the attack. The 48 grid ids above are
    // the only Physical/Special moves at power exactly 50/65/80 with no effect, so this inversion
    // is exact. Snapstrike is excluded on its +1; every other Status move, the signatures, and
    // Comeback carry an effect (or fail a predicate), so none lands in a cell by accident.
    private static readonly MoveId[] Grid = BuildGrid();

    /// <summary>
    /// Flattens (type, category, tier) into one index: two categories per type and three tiers per
    /// category, Physical first. For example, type value 1, Special, tier value 2 gives (1 * 2 + 1)
    /// * 3 + 2 = 11. This only stays inside the 48-slot array while the type values are 0–7 and the
    /// tier values are 0–2.
    /// </summary>
    private static int Cell(TypeId type, MoveCategory category, MoveTier tier)
        => ((int)type * 2 + (category == MoveCategory.Physical ? 0 : 1)) * 3 + (int)tier;

    /// <summary>
    /// Inverts All into the cell array. A move that passes the filter but lands in a cell already
    /// filled overwrites it silently, with the later entry in All winning. So a new plain attack at
    /// a grid power needs its own type/category/tier or an effect.
    /// </summary>
    private static MoveId[] BuildGrid()
    {
        // 8 types × 2 categories × 3 tiers. Cells no move fills keep the default MoveId, which At
        // then returns unchanged.
        var grid = new MoveId[48];
        foreach (var m in All)
        {
            // This filter must match the one in TryTierOf. If they differ, At and TryTierOf
            // disagree about which moves belong to the grid.
            if (m.Category == MoveCategory.Status || m.Id.Equals(Lastbreath)
                || m.Priority != 0 || m.Effects.Count > 0)
            {
                continue;
            }

            // TierOfPower sends any unrecognised power to Greater. A plain attack at some other
            // power, such as 40 or 100, would take the Greater cell of its row, which is why
            // Snapstrike (power 40) is kept out by its priority.
            grid[Cell(m.Type, m.Category, TierOfPower(m.Power))] = m.Id;
        }

        // Built once during type initialization and never written afterwards.
        return grid;
    }

    /// <summary>
    /// Reverses PowerOf. Only 50 and 65 are matched exactly, and every other value counts as
    /// Greater. This is exact for the grid's three powers, but it does not check that a power is
    /// really 80.
    /// </summary>
    private static MoveTier TierOfPower(int power) => power switch
    {
        var p when p == PowerOf(MoveTier.Lesser) => MoveTier.Lesser,
        var p when p == PowerOf(MoveTier.Middling) => MoveTier.Middling,
        _ => MoveTier.Greater,
    };

    /// <summary>The grid move for a type + category + tier — what the derivation rule reads.</summary>
    public static MoveId At(TypeId type, MoveCategory category, MoveTier tier)
        => Grid[Cell(type, category, tier)];

    /// <summary>
    /// True for the baseline grid moves (Physical/Special, priority 0, no effect) — the moves a
    /// species may derive or be a candidate for.
    /// </summary>
    public static bool TryTierOf(MoveId id, out MoveTier tier)
    {
        // Uses the Dictionary indexer, so an id not in All throws KeyNotFoundException instead of
        // returning false. Only ids that exist in the table may be passed here.
        var m = Get(id);
        // The out parameter must be assigned on every path. Lesser is just the value left behind
        // when the method returns false, so callers should ignore tier in that case.
        tier = MoveTier.Lesser;
        // The same test as BuildGrid. Any move it accepts is one BuildGrid placed in a cell, so
        // the returned tier names that move's own cell, given that no two plain attacks collide.
        if (m.Category == MoveCategory.Status || m.Priority != 0 || m.Id.Equals(Lastbreath)
            || m.Effects.Count > 0)
        {
            // Status moves, the priority-1 Snapstrike, Lastbreath and every move with an effect
            // end up here, including the attacking signature moves at power 65.
            return false;
        }

        // An accepted move's power is 50, 65 or 80 in the current table. Any other power would be
        // reported as Greater.
        tier = TierOfPower(m.Power);
        return true;
    }
}
