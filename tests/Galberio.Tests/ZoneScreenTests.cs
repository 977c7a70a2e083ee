/*
 * Drives the zone screen through Harness and Loop, simulating keyboard presses and UI clicks. The
 * tests paint and walk the Verdmere map, run wild hunts to their end, and paint a map from a
 * hand-built tileset. Step presses a key for one frame. ToGrass finds the nearest grass by
 * breadth-first search and walks there. Encounter paces the grass until a hunt appears, and Fight
 * clicks through the hunt until the zone returns. Private reads non-public hunt fields by
 * reflection, so tests can seed seal stock and health and inspect battle state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Galberio.Client.Zone;
using Galberio.Core.Battle;
using Galberio.Core.Content;
using Galberio.Core.Contracts;
using Galberio.Core.Zones;
using Galberio.Play;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Galberio.Tests;

public class ZoneScreenTests
{
    private static readonly ZoneMap Map = ZoneSet.Verdmere.Map;

    /// <summary>
    /// Advances in 0.05 s frames until the float total reaches the requested time.
    /// </summary>
    private static void Idle(float seconds)
    {
        for (float t = 0; t < seconds; t += 0.05f) Loop.Step(0.05f);
    }

    /// <summary>
    /// y grows downward: up is W, down is the down arrow, left is A and right is the right arrow.
    /// This exercises both key bindings.
    /// </summary>
    private static KeyControl Key(int dx, int dy) =>
        dy < 0 ? Keyboard.current.wKey : dy > 0 ? Keyboard.current.downArrowKey : dx < 0 ? Keyboard.current.aKey : Keyboard.current.rightArrowKey;

    /// <summary>One step's worth of a held key.</summary>
    private static void Step(int dx, int dy)
    {
        // Idles before pressing, then holds the key for a single 0.05 s frame. The walker is
        // expected to move exactly one cell.
        Idle(0.2f);
        Key(dx, dy).Set(true);
        Loop.Step(0.05f);
        Key(dx, dy).Set(false);
        Idle(0.05f);
    }

    /// <summary>
    /// Cells are 16 px and texture rows start at the bottom, so y is flipped. px and py pick a
    /// pixel inside the cell, the centre by default. For example, with a 15-row map and the 320 px
    /// wide texture, cell (0,0) reads index (14*16+8)*320+8 = 74248.
    /// </summary>
    private static Color32 Cell(Texture2D texture, int x, int y, int px = 8, int py = 8)
    {
        int row = Map.Height - 1 - y;
        return texture.GetPixels32()[(row * 16 + py) * texture.width + x * 16 + px];
    }

    /// <summary>Walks the shortest way to a grass cell, stopping early if a hunt begins.</summary>
    private static void ToGrass(Scene scene)
    {
        // The dictionary maps each cell to the cell it was reached from, and TryAdd skips cells
        // already seen. The search stops once the dequeued cell is grass. If the start is grass,
        // the loop never runs and the path is empty.
        var from = new Dictionary<(int, int), (int, int)>();
        var start = scene.Walker();
        var queue = new Queue<(int X, int Y)>([start]);
        from[start] = start;
        (int X, int Y) goal = start;
        while (queue.Count > 0 && Map.At(goal.X, goal.Y) != TileKind.Grass)
        {
            goal = queue.Dequeue();
            foreach (var (dx, dy) in new[] { (0, -1), (0, 1), (-1, 0), (1, 0) })
            {
                var next = (goal.X + dx, goal.Y + dy);
                if (Map.IsWalkable(next.Item1, next.Item2) && from.TryAdd(next, goal)) queue.Enqueue(next);
            }
        }
        var path = new List<(int X, int Y)>();
        // Follows predecessors back to the start, inserting at the front so the path runs start to
        // goal.
        for (var at = goal; at != start; at = from[at]) path.Insert(0, at);
        foreach (var cell in path)
        {
            var here = scene.Walker();
            // Consecutive path cells are adjacent, so the difference is one unit step.
            Step(cell.X - here.X, cell.Y - here.Y);
            // A hunt can start on any grass step, and the walker then stays put, so the position
            // check is skipped.
            if (scene.Shown("hunt")) return;
            Assert.Equal(cell, scene.Walker());
        }
    }

    /// <summary>Paces the grass until a wild creature shows up.</summary>
    private static void Encounter(Scene scene)
    {
        ToGrass(scene);
        for (int i = 0; i < 400 && !scene.Shown("hunt"); i++)
        {
            var (x, y) = scene.Walker();
            // Takes the first grass neighbour in a fixed order, so the walker paces between grass
            // cells. First throws if the walker has no grass neighbour.
            var (dx, dy) = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.First(d => Map.At(x + d.Item1, y + d.Item2) == TileKind.Grass);
            Step(dx, dy);
        }
        Assert.True(scene.Shown("hunt"));
        Assert.False(scene.Shown("zona"));
    }

    /// <summary>Plays the hunt to its end, clicking this button whenever the menu is up; the closing line.</summary>
    private static string Fight(Scene scene, string button)
    {
        // Polls in 0.25 s steps. When the slot picker shows, it clicks the first shown,
        // interactable slot. The last message read while the hunt was visible is the closing line;
        // it stays null if the hunt never showed.
        string last = null;
        Harness.Until(() =>
        {
            if (scene.Shown("hunt.menu")) scene.Click(button);
            if (scene.Shown("hunt.slots")) scene.Click(Enumerable.Range(1, 3).Select(i => $"hunt.slot{i}").First(s => scene.Shown(s) && scene.Find<Button>(s).interactable));
            if (scene.Shown("hunt")) last = scene.Read("hunt.message");
            return scene.Shown("zona");
        }, delta: 0.25f);
        return last;
    }

    /// <summary>
    /// GetField returns null for a missing field, so a wrong name fails with an exception rather
    /// than a wrong value.
    /// </summary>
    private static T Private<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);

    [Fact]
    public void J7_the_zone_is_painted_and_walked_one_cell_a_step_with_the_view_centred()
    {
        using var run = new Harness(server: false);
        var scene = Harness.Start();
        var texture = scene.ZoneTexture;
        Assert.Equal((320, 240), (texture.width, texture.height));
        // Cell centres show the painter's flat colour for each tile kind. (0,0) and (3,4) share
        // the same colour.
        Assert.Equal(new Color32(28, 80, 44, 255), Cell(texture, 0, 0));
        Assert.Equal(new Color32(120, 192, 96, 255), Cell(texture, 1, 1));
        Assert.Equal(new Color32(60, 140, 60, 255), Cell(texture, 5, 2));
        Assert.Equal(new Color32(88, 136, 208, 255), Cell(texture, 15, 2));
        Assert.Equal(new Color32(216, 192, 136, 255), Cell(texture, 8, 6));
        Assert.Equal(new Color32(28, 80, 44, 255), Cell(texture, 3, 4));

        var (x, y) = scene.Walker();
        Assert.Equal(TileKind.Ground, Map.At(x, y));
        var open = new[] { (1, 0), (-1, 0), (0, 1), (0, -1) }.First(d => Map.IsWalkable(x + d.Item1, y + d.Item2));
        Step(open.Item1, open.Item2);
        // The first step can trigger a hunt. Forfeiting it returns to the zone before the position
        // check.
        if (scene.Shown("hunt")) Fight(scene, "hunt.forfeit");
        Assert.Equal((x + open.Item1, y + open.Item2), scene.Walker());
        var offset = scene.Find<RawImage>("map").rectTransform.anchoredPosition;
        // The map is shifted so the walker's cell centre lands at (144,96) in map pixels, scaled
        // by 2, with y flipped against row 14. For example, a walker at (5,7) gives ((144-88)*2,
        // (96-120)*2) = (112, -48).
        Assert.Equal(((144 - (scene.Walker().X * 16 + 8)) * 2f, (96 - ((14 - scene.Walker().Y) * 16 + 8)) * 2f), (offset.x, offset.y));

        // Walks up to 20 steps upward. Hunts are forfeited and the loop carries on. The test
        // passes when a step leaves the walker in place and the cell above is not walkable.
        for (int i = 0; i < 20; i++)
        {
            var before = scene.Walker();
            Step(0, -1);
            if (scene.Shown("hunt")) { Fight(scene, "hunt.forfeit"); continue; }
            if (scene.Walker() != before) continue;
            Assert.False(Map.IsWalkable(before.X, before.Y - 1));
            return;
        }
        Assert.Fail("never reached a wall");
    }

    [Fact]
    public void J8_wild_battles_throw_seals_catch_flee_and_heal_after_a_loss()
    {
        using var run = new Harness(server: false);
        var scene = Harness.Start();
        // These are the hunt's live collections, so writes below change the seal stock and party
        // health it uses.
        var seals = Private<Dictionary<SealId, int>>(scene.Hunt, "_seals");
        var health = Private<List<int>>(scene.Hunt, "_health");
        int full = health[0];

        Encounter(scene);
        Harness.Until(() => scene.Shown("hunt.menu"), delta: 0.25f);
        Assert.Equal("Fuggi", scene.Read("hunt.forfeit.label"));
        // With every stock at 0, throwing a seal only shows the out-of-seals message and leaves
        // the stock unchanged. The menu then comes back.
        foreach (var seal in seals.Keys.ToList()) seals[seal] = 0;
        scene.Click("hunt.seal");
        Harness.Until(() => scene.Read("hunt.message") == "Non hai piu' sigilli.");
        Assert.All(seals.Values, stock => Assert.Equal(0, stock));
        Harness.Until(() => scene.Shown("hunt.menu"));
        Assert.StartsWith("Cosa fa ", scene.Read("hunt.message"));
        foreach (var seal in seals.Keys.ToList()) seals[seal] = 99;
        Fight(scene, "hunt.forfeit");
        // Forfeiting the first hunt adds nobody to the party.
        Assert.Single(scene.Hunt.Party);

        bool caught = false, switched = false, lost = false;
        // Loops until a creature has been caught and a later hunt lost, or 40 rounds pass.
        for (int round = 0; round < 40 && !(caught && lost); round++)
        {
            // After a catch the lead is set to 1 hp, so the next fights end in a loss.
            if (caught) health[0] = 1;
            var carried = $"{health[0]}/{full}";
            Encounter(scene);
            Harness.Until(() => scene.Shown("hunt.menu"), delta: 0.25f);
            // Health carries over between hunts and shows as "hp/full". This is only checked while
            // the lead is alive.
            if (health[0] > 0) Assert.Equal(carried, scene.Read("hunt.mine.hp"));
            // Once per run, after the first catch, switches to slot 2. The battle state's active
            // index for Side A becomes 1.
            if (caught && !switched)
            {
                scene.Click("hunt.switch");
                Assert.True(scene.Click("hunt.slot2"));
                Harness.Until(() => scene.Shown("hunt.menu") || scene.Shown("hunt.slots"), delta: 0.25f);
                Assert.Equal(1, Private<BattleState>(scene.Hunt, "_state")[Side.A].ActiveIndex);
                switched = true;
            }
            // Seals are thrown until a catch; after that the first move is used instead.
            var end = Fight(scene, caught ? "hunt.move1" : "hunt.seal");
            if (end.EndsWith(" si unisce a te!"))
            {
                caught = true;
                Assert.Equal(2, scene.Hunt.Party.Count);
            }
            // A loss sends the walker to the entrance with the lead healed to full. It only counts
            // as "lost" once a catch has happened.
            if (end == "Ti risvegli all'ingresso.")
            {
                lost = caught;
                Assert.Equal(full, health[0]);
            }
        }
        Assert.True(caught && lost);
    }

    [Fact]
    public void The_painter_dresses_each_cell_from_the_tileset_by_its_corners()
    {
        using var run = new Harness(server: false);
        // Builds a texture whose pixel at (x, y) comes from the given function.
        static Texture2D Solid(int w, int h, Func<int, int, Color32> colour)
        {
            var t = new Texture2D(w, h);
            t.SetPixels32(Enumerable.Range(0, w * h).Select(i => colour(i % w, i / w)).ToArray());
            return t;
        }
        var ground = new Color32(1, 2, 3, 255);
        var art = ScriptableObject.CreateInstance<ZoneTileset>();
        art.GroundSheet = Solid(16, 16, (_, _) => ground);
        art.Layers = [new ZoneTileset.Layer
        {
            // The water sheet is a 4x4 grid of 16 px tiles. Each tile's red channel is its index,
            // x/16 + y/16*4, so a painted cell's red value shows which tile was chosen. Tiles
            // gives each index's origin in the sheet.
            Kind = TileKind.Water,
            Sheet = Solid(64, 64, (x, y) => new Color32((byte)(x / 16 + y / 16 * 4), 100, 200, 255)),
            Tiles = Enumerable.Range(0, 16).Select(i => new Vector2Int(i % 4 * 16, i / 4 * 16)).ToArray(),
        }];
        art.Tufts = [Solid(4, 4, (_, _) => new Color32(255, 0, 0, 255))];
        art.Trees = [Solid(32, 32, (_, _) => new Color32(0, 255, 0, 255))];

        var go = new GameObject("zona");
        var map = new GameObject("map").AddComponent<RawImage>();
        var zone = go.AddComponent<ZoneScreen>();
        // Sets the screen's non-public fields directly, in place of inspector wiring.
        foreach (var (field, value) in new (string, object)[] { ("map", map), ("mapRect", map.rectTransform), ("art", art) })
            typeof(ZoneScreen).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(zone, value);
        // Waking the loop runs the screen's painting with the injected tileset.
        Loop.Wake();
        var texture = (Texture2D)map.texture;

        // Red values 15, 1 and 10 show the tile index picked for these water cells from their
        // corners.
        Assert.Equal(new Color32(15, 100, 200, 255), Cell(texture, 15, 2));
        Assert.Equal(new Color32(1, 100, 200, 255), Cell(texture, 14, 1));
        Assert.Equal(new Color32(10, 100, 200, 255), Cell(texture, 18, 5));
        Assert.Equal(ground, Cell(texture, 1, 1));
        Assert.Equal(ground, Cell(texture, 0, 0));
        Assert.Equal(ground, Cell(texture, 11, 9));
        // The tree cell's centre is covered by the 32 px tree sprite.
        Assert.Equal(new Color32(0, 255, 0, 255), Cell(texture, 3, 4));
        // Samples all 256 pixels of grass cell (6,2). It must show a red tuft and, between tufts,
        // the ground colour.
        var grass = Enumerable.Range(0, 256).Select(i => Cell(texture, 6, 2, i % 16, i / 16)).ToList();
        Assert.Contains(new Color32(255, 0, 0, 255), grass);
        Assert.Contains(ground, grass);
    }
}
