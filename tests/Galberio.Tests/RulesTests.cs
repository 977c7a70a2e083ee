/*
 * Tests game rules that need no server or scene. CatchTests covers capture odds, shake thresholds
 * and throw resolution. ContentTests covers loadouts, evolution lines, stage budgets, formats,
 * stat points and move tables. ZoneTests covers ASCII map parsing, spawn placement and grass
 * encounters. Every random step takes an Rng and returns the next one, so a seed replays the same
 * draws, and an unchanged Rng shows that nothing was drawn.
 */
using System;
using System.Linq;
using Galberio.Core.Battle;
using Galberio.Core.Catch;
using Galberio.Core.Content;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Core.Moves;
using Galberio.Core.Passives;
using Galberio.Core.Zones;
using Xunit;

namespace Galberio.Tests;

public class CatchTests
{
    private static readonly CatchRules Rules = CatchRules.Default;
    /// <summary>
    /// Seals[0] is the Resonance Seal, and Attempt uses it when no seal is given.
    /// </summary>
    private static readonly SealId Resonance = Rules.Seals[0].Id;

    /// <summary>
    /// Only the third argument changes in the odds tests. 250, above the 100 before it, gives the
    /// same odds as 100.
    /// </summary>
    private static CatchAttempt Attempt(int hp, StatusId? status = null, SealId? seal = null, BerryId? berry = null) =>
        new(45, 100, hp, status, seal ?? Resonance, berry);

    [Fact]
    public void The_worked_examples_hold_from_odds_to_a_resolved_throw()
    {
        Assert.Equal("Resonance Seal", Rules.Seals[0].Name);
        Assert.Equal(44, CatchCalculator.Odds(Attempt(1), Rules));
        Assert.Equal(15, CatchCalculator.Odds(Attempt(100), Rules));
        Assert.Equal(15, CatchCalculator.Odds(Attempt(250), Rules));
        // ShakeThreshold(44) is 43 690. 254 gives 65 535, 255 gives ShakeResolution itself, and 0
        // gives 0.
        Assert.Equal(43_690, CatchCalculator.ShakeThreshold(44));
        Assert.Equal(65_535, CatchCalculator.ShakeThreshold(254));
        Assert.Equal(CatchCalculator.ShakeResolution, CatchCalculator.ShakeThreshold(255));
        Assert.Equal(0, CatchCalculator.ShakeThreshold(0));

        // A shake passes when its roll is below the threshold. [0, 1, 43 689, 5] passes all 4
        // shakes. In [0, 1, 43 690, 0] the third roll equals the threshold, so it stops at 2
        // shakes and fails.
        Assert.Equal(new CatchOutcome(44, 43_690, 4, true), CatchCalculator.ResolveExact(Attempt(1), Rules, [0, 1, 43_689, 5]));
        Assert.Equal(new CatchOutcome(44, 43_690, 2, false), CatchCalculator.ResolveExact(Attempt(1), Rules, [0, 1, 43_690, 0]));

        var rng = Rng.Seed(11);
        var after = CatchCalculator.Resolve(Attempt(1), Rules, rng, out var outcome);
        var expected = rng;
        var rolls = new int[4];
        // Four Range(ShakeResolution) draws in order must give both the returned Rng and the rolls
        // behind Resolve's outcome.
        for (int i = 0; i < 4; i++) expected = expected.Range(CatchCalculator.ShakeResolution, out rolls[i]);
        Assert.Equal(expected, after);
        Assert.Equal(CatchCalculator.ResolveExact(Attempt(1), Rules, rolls), outcome);
    }

    [Fact]
    public void Seals_berries_and_statuses_multiply_the_odds()
    {
        // Starting from odds of 15 at the same HP: seal 2 gives 30, sleep 37, burn 22 and berry 2
        // gives 30.
        Assert.Equal(30, CatchCalculator.Odds(Attempt(100, seal: Rules.Seals[2].Id), Rules));
        Assert.Equal(37, CatchCalculator.Odds(Attempt(100, StatusId.Sleep), Rules));
        Assert.Equal(22, CatchCalculator.Odds(Attempt(100, StatusId.Burn), Rules));
        Assert.Equal(30, CatchCalculator.Odds(Attempt(100, berry: new BerryId(2)), Rules));
        Assert.True(Rules.Has(Resonance) && Rules.Has(new BerryId(1)));
        Assert.False(Rules.Has(new SealId(99)) || Rules.Has(new BerryId(99)));
    }

    [Fact]
    public void Bad_arguments_are_refused()
    {
        Assert.Throws<ArgumentNullException>(() => CatchCalculator.Odds(Attempt(1), null));
        Assert.Throws<ArgumentOutOfRangeException>(() => CatchCalculator.Odds(Attempt(1) with { MaxHp = 0 }, Rules));
        // Assert.Throws matches the exact type, so this call must throw ArgumentException itself
        // and not ArgumentNullException.
        Assert.Throws<ArgumentException>(() => CatchCalculator.ResolveExact(Attempt(1), null, [1, 2, 3]));
        Assert.Throws<ArgumentNullException>(() => CatchCalculator.ResolveExact(Attempt(1), Rules, null));
        // An unknown seal is refused rather than treated as having no effect.
        Assert.Throws<ArgumentException>(() => CatchCalculator.Odds(Attempt(1, seal: new SealId(99)), Rules));
    }
}

public class ContentTests
{
    private static Species S(int id) => Roster.Get(new SpeciesId(id));

    [Fact]
    public void Each_line_takes_its_finals_ability_and_item_into_combatants()
    {
        // Species 37 has an ability and item pair, while species 21 has none.
        Assert.True(Loadout.TryFor(S(37), out var rifflet));
        Assert.Equal((PassiveSet.Stonehide, PassiveSet.Vitalroot), rifflet);
        Assert.False(Loadout.TryFor(S(21), out _));

        // At level 20, Stonehide and Vitalroot become the two passives. The moves are the first
        // four of the learnset, and HP starts full.
        var fighter = Loadout.Combatant(S(37), Roster.SuggestedPoints(S(37)), MoveLookup.Instance, 20);
        Assert.Equal([new ScaleDamageTaken(85), new EndOfTurnHeal(6)], fighter.Passives);
        Assert.Equal(S(37).Learnset.Take(4).Select(l => l.Move), fighter.Moves);
        Assert.Equal(fighter.MaxHp, fighter.CurrentHp);

        // The sheet's item Warhand replaces the default item's passive. A single move gives a
        // single PP entry.
        var entry = new SheetEntry(new SpeciesId(37), [MoveSet.Snapstrike], StatBlock.Zero, PassiveSet.Warhand);
        var sheet = Loadout.Side(new TeamSheet([entry]), Roster.Get, MoveLookup.Instance, 20);
        Assert.Equal([new ScaleDamageTaken(85), new ScaleOwnStat(StatId.Attack, 120)], sheet.Active.Passives);
        Assert.Equal([20], sheet.Active.MovePp);
        Assert.Empty(Loadout.PassivesFor(S(21), null));
    }

    [Fact]
    public void The_roster_forms_lines_within_their_budgets()
    {
        // Resolve keeps the roster order. Species 21 is first in a line of three.
        var lines = EvolutionLine.Resolve(Roster.All);
        Assert.Equal(Roster.All, lines.Select(l => l.Species));
        Assert.Equal((0, 3), (lines.Single(l => l.Species.Id.Value == 21).Position, lines.Single(l => l.Species.Id.Value == 21).LineLength));
        Assert.True(lines.Single(l => l.Species.Id.Value == 23).IsFinal);
        Assert.All(lines, l => Assert.True(StageLadder.Respects(l.Species, l.Position, l.LineLength), l.Species.Name));
        Assert.All(Roster.All, s => Assert.True(s.EvolvesTo is not { } r || Roster.All.Any(o => o.Id == r.Into)));
        Assert.All(Roster.All, s => Assert.All(s.Learnset, l => Assert.True(MoveSet.TryGet(l.Move, out _))));

        // Two species that evolve into each other form no line, so each is counted as a line of
        // length 1.
        var looped = new[] { S(1) with { EvolvesTo = new EvolutionRule(new SpeciesId(2), 5) }, S(2) with { EvolvesTo = new EvolutionRule(new SpeciesId(1), 5) } };
        Assert.All(EvolutionLine.Resolve(looped), l => Assert.Equal(1, l.LineLength));
        Assert.Equal(StageLadder.Final, StageLadder.Budget(0, 3, Rarity.Elite));
        Assert.Equal(StageLadder.FirstOfTwo, StageLadder.Budget(0, 2, Rarity.Common));
        Assert.False(StageLadder.IsDistinctEnoughForElite(S(1) with { Rarity = Rarity.Elite }, [S(1) with { Id = new SpeciesId(99), Rarity = Rarity.Elite }]));
    }

    [Fact]
    public void Formats_point_budgets_and_move_validation()
    {
        // Base has a cap of 350 and Open has none. Only species 21 is legal in Base.
        Assert.Equal(350, Formats.Cap(FormatId.Base));
        Assert.Null(Formats.Cap(FormatId.Open));
        Assert.True(Formats.Allows(FormatId.Open, S(1)));
        Assert.Equal([S(21)], Formats.Legal(FormatId.Base, Roster.All));

        Assert.All(Roster.All, s => Assert.True(StatPointRules.Default.IsValid(Roster.SuggestedPoints(s))));
        // A negative stat fails, and so does any stat above 252.
        Assert.False(StatPointRules.Default.IsValid(new StatBlock(-100, 252, 0, 0, 0, 252)));
        Assert.False(StatPointRules.Default.IsValid(new StatBlock(0, 253, 0, 0, 0, 0)));
        // The total allowed is 510: 252 + 252 + 10 = 514, which is 4 over.
        Assert.Equal(-4, StatPointRules.Default.Remaining(new StatBlock(252, 252, 10, 0, 0, 0)));

        Assert.All(MoveSet.All, m => Assert.Empty(m.Validate()));
        var broken = new Move(new MoveId(500), " ", TypeId.Pyre, MoveCategory.Status, 10, 101, 0, 3,
            [new InflictStatus(StatusId.Burn, 0), new ChangeStatStage(EffectTarget.Self, StatId.Hp, 1, 50), new MultiHit(3, 2)]);
        // Validate reports each problem on its own, and this move is expected to have eight.
        Assert.Equal(8, broken.Validate().Count());

        // At looks a move up by type, category and tier. Snapstrike and Cindervow have no tier,
        // and Lastbreath is not in Selectable.
        Assert.Equal(MoveSet.Cinderfang, MoveSet.At(TypeId.Pyre, MoveCategory.Physical, MoveTier.Greater));
        Assert.Equal(MoveSet.Auraflux, MoveSet.At(TypeId.Aether, MoveCategory.Special, MoveTier.Middling));
        Assert.True(MoveSet.TryTierOf(MoveSet.Glowmote, out var tier) && tier == MoveTier.Lesser);
        Assert.False(MoveSet.TryTierOf(MoveSet.Snapstrike, out _));
        Assert.False(MoveSet.TryTierOf(MoveSet.Cindervow, out _));
        Assert.DoesNotContain(MoveSet.Selectable, m => m.Id == MoveSet.Lastbreath);
    }
}

public class ZoneTests
{
    [Fact]
    public void A_map_reads_its_legend_and_refuses_what_is_not_in_it()
    {
        // Leading spaces, "\r" and blank lines are dropped, giving a 3 by 2 map with the spawn '@'
        // at (2,1). The spawn's tile reads as Ground.
        var map = ZoneMap.Parse("  #.+\r\n\n  ,~@\n", out var x, out var y);
        Assert.Equal((3, 2, 2, 1), (map.Width, map.Height, x, y));
        Assert.Equal([TileKind.Blocked, TileKind.Ground, TileKind.Path, TileKind.Grass, TileKind.Water, TileKind.Ground], map.Tiles);
        // (0,0) is blocked, (1,1) is water, and (3,0) is outside the map, where IsWalkable returns
        // false but At throws.
        Assert.False(map.IsWalkable(0, 0) || map.IsWalkable(1, 1) || map.IsWalkable(3, 0));
        Assert.True(map.IsWalkable(2, 0) && map.IsWalkable(0, 1));

        Assert.Throws<ArgumentException>(() => ZoneMap.Parse("\n \n", out _, out _));
        // Errors name the place they occur: a row of a different length, an unknown character with
        // its position, a second '@', or no '@' at all.
        Assert.Contains("row 1", Assert.Throws<ArgumentException>(() => ZoneMap.Parse("@..\n..", out _, out _)).Message);
        Assert.Contains("'x' at (1,0)", Assert.Throws<ArgumentException>(() => ZoneMap.Parse(".x@", out _, out _)).Message);
        Assert.Contains("second spawn", Assert.Throws<ArgumentException>(() => ZoneMap.Parse("@.@", out _, out _)).Message);
        Assert.Contains("no '@'", Assert.Throws<ArgumentException>(() => ZoneMap.Parse("...", out _, out _)).Message);
        Assert.Throws<ArgumentOutOfRangeException>(() => map.At(3, 0));
    }

    [Fact]
    public void A_zone_puts_travellers_on_ground_and_rolls_encounters_on_grass()
    {
        var zone = ZoneSet.Verdmere;
        Assert.Equal((20, 15), (zone.Width, zone.Height));
        var rng = Rng.Seed(5);
        for (int i = 0; i < 20; i++)
        {
            // Over 20 random entries, every starting tile is Ground.
            rng = zone.Entry(rng, out var x, out var y);
            Assert.Equal(TileKind.Ground, zone.Map.At(x, y));
        }
        // "+@," is one row of path, spawn and grass, so the spawn at x = 1 is the only Ground tile
        // Entry can choose.
        var bare = ZoneDefinition.FromAscii(new ZoneId(9), "bare", 1, 1, 1, "+@,", EncounterTable.GrassOnly(1, []));
        bare.Entry(rng, out var sx, out _);
        Assert.Equal(1, sx);

        var always = EncounterTable.GrassOnly(1, [new EncounterEntry(new SpeciesId(37), 3, 2, 4), new EncounterEntry(new SpeciesId(21), 1, 7, 7)]);
        // A step on the path tile at (0,0), or outside the map at x = 9, returns the Rng unchanged
        // with no encounter. Only the grass tile at (2,0) produces one.
        Assert.Equal(rng, EncounterRoller.Step(rng, bare.Map, 0, 0, always, out var none));
        Assert.Null(none);
        Assert.Equal(rng, EncounterRoller.Step(rng, bare.Map, 9, 0, always, out _));
        EncounterRoller.Step(rng, bare.Map, 2, 0, always, out var met);
        Assert.NotNull(met);

        var seen = Enumerable.Range(1, 400).Select(seed =>
        {
            EncounterRoller.Draw(Rng.Seed((ulong)seed), always.Grass, out var wild);
            return wild;
        }).ToList();
        Assert.All(seen, w => Assert.True(w.Species.Value == 37 ? w.Level is >= 2 and <= 4 : w.Level == 7));
        // The weights are 3 to 1, so about 300 of the 400 draws should be species 37, and 250 to
        // 350 are accepted.
        Assert.InRange(seen.Count(w => w.Species.Value == 37), 250, 350);
        // A table whose only entry has weight 0 cannot be drawn from and is refused.
        Assert.Throws<ArgumentException>(() => EncounterRoller.Draw(rng, [new EncounterEntry(new SpeciesId(37), 0, 1, 1)], out _));
    }
}
