/*
 * Plays ranked battles between two clients in one process. Two scenes are built on the same loop,
 * and each registers its own account and opens the ranked tile. The server pairs them once both
 * are waiting, which shows up as the lead slots appearing. Answer presses the first visible
 * control that accepts a click, moves before slots, so both players advance whatever the screen
 * asks for. The tests cover a battle played out by moves, a refused command followed by a forfeit,
 * and the ranked page's messages when signed out, holding an unknown session, or with no server.
 */
using System.Collections.Generic;
using System.Linq;
using Galberio.Client;
using Galberio.Client.UI;
using Galberio.Play;
using UnityEngine;
using Xunit;

namespace Galberio.Tests;

public class RankedTests
{
    /// <summary>Two players signed in on two scenes in one loop, both on the ranked page and matched.</summary>
    private static (Scene, Scene) Matched()
    {
        // Both scenes are built before Wake so that one loop steps them together.
        var one = Scene.Build();
        var two = Scene.Build();
        Loop.Wake();
        Harness.Until(() => one.Shown("accesso") && two.Shown("accesso"));
        // Each player has to reach the hub before clicking the ranked tile.
        foreach (var (scene, name) in new[] { (one, "uno"), (two, "due") })
        {
            Harness.Register(scene, $"{name}@x.it", name);
            Harness.Until(() => scene.Shown("base"));
            scene.Click("tile.classificata");
        }
        Harness.Until(() => one.Shown("battle.slots") && two.Shown("battle.slots"));
        return (one, two);
    }

    /// <summary>Whatever the screen asks for: the first move it offers, or the first creature.</summary>
    private static void Answer(Scene scene)
    {
        foreach (var name in new[] { "battle.move1", "battle.move2", "battle.move3", "battle.move4", "battle.slot1", "battle.slot2", "battle.slot3" })
            if (scene.Shown(name) && scene.Click(name)) return;
    }

    [Fact]
    public void J5_two_players_play_a_ranked_battle_to_its_end_by_moves()
    {
        using var run = new Harness();
        var (one, two) = Matched();
        Assert.Equal("Chi mandi per primo?", one.Read("battle.slotPrompt"));
        Assert.True(one.Find<UnityEngine.UI.Button>("battle.slot1").interactable);
        // B stays disabled while a battle is running.
        Assert.False(one.Find<UnityEngine.UI.Button>("B").interactable);

        var said = new HashSet<string>();
        // The wait ends once both notes show the exit hint. The larger step and the 120 second
        // limit give the battle time to reach its end.
        Harness.Until(() =>
        {
            foreach (var scene in new[] { one, two })
            {
                // Every message either player saw is collected, and the Contains checks run on
                // that set afterwards.
                said.Add(scene.Read("battle.message"));
                // Only the side whose creature fell is asked for a replacement.
                if (scene.Shown("battle.slots") && scene.Read("battle.slotPrompt") == "Chi mandi al suo posto?")
                    Assert.StartsWith("0/", scene.Read("battle.mine.hp"));
            }
            Answer(one);
            Answer(two);
            return one.Read("note") == "B per uscire" && two.Read("note") == "B per uscire";
        }, delta: 0.25f, seconds: 120);

        Assert.Contains(said, line => line.StartsWith("You sent out "));
        Assert.Contains(said, line => line.Contains(" used "));
        Assert.Contains(said, line => line.EndsWith(" fainted!"));
        Assert.Contains(said, line => line.StartsWith("Cosa fa "));
        Assert.Contains(said, line => line == "Chi mandi al suo posto?");
        var ends = new[] { one.Read("battle.message"), two.Read("battle.message") };
        // Sorting the two final messages makes the check hold whichever scene won.
        Assert.Equal(["You lose.", "You win!"], ends.Order());
        Assert.False(one.Shown("battle.menu"));

        Assert.True(one.Click("B"));
        Assert.True(one.Shown("base"));
    }

    [Fact]
    public void J5_a_refusal_is_explained_over_the_choice_asked_again_and_a_forfeit_ends_the_battle_for_both()
    {
        using var run = new Harness();
        var (one, two) = Matched();
        // A move pressed late, while the leads are being chosen: the server refuses it.
        one.Find<UnityEngine.UI.Button>("battle.move1").onClick.Invoke();
        Harness.Until(() => one.Read("battle.message") == "Non e' quello che serve adesso.");
        // Ten more steps check that the refusal message stays on screen and the slot choice is
        // still offered.
        for (int i = 0; i < 10; i++) Loop.Step(0.1f);
        Assert.Equal("Non e' quello che serve adesso.", one.Read("battle.message"));
        Assert.True(one.Shown("battle.slots"));
        Answer(one);
        Answer(two);
        Harness.Until(() => one.Shown("battle.forfeit"));
        Assert.Equal("Resa", one.Read("battle.forfeit.label"));
        Assert.False(one.Shown("battle.seal"));
        one.Click("battle.forfeit");
        Harness.Until(() => one.Read("battle.message") == "You gave up." && two.Read("battle.message") == "The opponent gave up.", delta: 0.25f);
        Harness.Until(() => one.Read("note") == "B per uscire");
    }

    [Fact]
    public void J5_the_ranked_page_explains_what_keeps_a_battle_from_starting()
    {
        using var run = new Harness();
        var scene = Harness.Start();
        // The page is shown directly, before any sign-in.
        var page = scene.Find<BattlePage>("classificata");
        scene.Device.Show(page);
        Assert.Equal("Non hai ancora un accesso.", scene.Read("battle.message"));
        Assert.Equal("B per uscire", scene.Read("note"));

        scene.Click("B");
        // An unknown session is refused by the server. The extra steps check that the message then
        // stays put.
        Signed.Resume("sconosciuto", "nessuno");
        scene.Device.Show(page);
        Harness.Until(() => scene.Read("battle.message") == "Il tuo accesso e' scaduto.\nEsci e accedi di nuovo.");
        for (int i = 0; i < 10; i++) Loop.Step(0.1f);
        Assert.Equal("Il tuo accesso e' scaduto.\nEsci e accedi di nuovo.", scene.Read("battle.message"));
        scene.Click("B");

        // With no listener at the new address, the page reports the missing server and names that
        // address.
        Where.Server = Harness.DeadAddress();
        scene.Device.Show(page);
        Harness.Until(() => scene.Read("battle.message") == $"Nessun server su {Where.Server}.");
    }
}
