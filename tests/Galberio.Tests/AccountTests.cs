/*
 * Drives the client's account flows end to end against a local game server that Harness starts.
 * The tests click and type into named controls of a built scene, then step the loop until the
 * expected screen or message appears. J1 to J4 go through the UI: registration checks, sign-in,
 * resuming a stored session, and moving around the hub and signing out. J6 skips the UI and runs
 * the Accounts coroutines on a Runner to save and load a team sheet. Each test holds its Harness
 * for the whole method, so the server and the temporary data folder stay alive until it returns.
 */
using System.IO;
using Galberio.Client;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Wire;
using UnityEngine;
using Xunit;

namespace Galberio.Tests;

public class AccountTests
{
    [Fact]
    public void J1_register_validates_then_opens_the_hub_and_keeps_the_session()
    {
        // run.Data is the temporary folder set as Application.persistentDataPath, which is where
        // session.json is expected to appear.
        using var run = new Harness();
        var scene = Harness.Start();
        // The start screen opens in sign-in mode, so the handle field is hidden until "swap"
        // switches to registration, which also relabels the submit button.
        Assert.False(scene.Shown("handle"));
        scene.Click("swap");
        Assert.True(scene.Shown("handle"));
        Assert.Equal("Crea l'account", scene.Read("submit.label"));

        // Each bad attempt keeps the other fields valid, so exactly one rule can fail; "corta" has
        // 5 characters against a minimum of 10. The message is read without Until, so these checks
        // must finish on the client before any request is sent.
        Harness.Register(scene, "ada@x.it", "ada_1", "corta");
        Assert.Equal("La password deve avere almeno 10 caratteri.", scene.Read("message"));
        // "ab" has 2 characters, below the 3 to 16 range.
        Harness.Register(scene, "ada@x.it", "ab");
        Assert.Equal("Il nome va da 3 a 16 caratteri.", scene.Read("message"));
        // The email has no '@', so the email-shape rule is the one that fails.
        Harness.Register(scene, "adax.it", "ada_1");
        Assert.Equal("Un indirizzo email e' qualcosa, una chiocciola, e qualcos'altro.", scene.Read("message"));
        // "ada è" contains a space, which is not a letter, digit or underscore.
        Harness.Register(scene, "ada@x.it", "ada è");
        Assert.Equal("Il nome puo' avere solo lettere, cifre e trattini bassi.", scene.Read("message"));

        // Only valid input reaches the server, so from this point the test has to wait with Until.
        Harness.Register(scene, "ada@x.it", "ada_1");
        Harness.Until(() => scene.Shown("base"));
        Assert.Equal(("BASE", "ada_1"), (scene.Read("crumb"), scene.Read("note")));
        // A successful registration writes session.json into the data folder, and this is what J3
        // later resumes from.
        Assert.True(File.Exists(Path.Combine(run.Data, "session.json")));
        Assert.Equal("", scene.Read("password"));

        scene.Click("leave");
        Harness.Until(() => scene.Shown("accesso"));
        // The same email with a new handle passes the client checks, so the duplicate is only
        // caught by the server's reply.
        Harness.Register(scene, "ada@x.it", "other");
        Harness.Until(() => scene.Read("message") == "Questa email ha gia' un account.");
    }

    [Fact]
    public void J2_sign_in_with_enter_refuses_a_wrong_password_and_says_when_no_server_answers()
    {
        // The first block runs with a live server. The second block runs after the first Harness
        // is disposed, using one with no server.
        using (var run = new Harness())
        {
            var scene = Harness.Start();
            // Register fills in the default password "password123", which is why that password
            // succeeds below.
            Harness.Register(scene, "bea@x.it", "bea");
            Harness.Until(() => scene.Shown("base"));
            scene.Click("leave");
            Harness.Until(() => scene.Shown("accesso"));
            scene.Click("swap");

            scene.Type("email", "bea@x.it");
            scene.Type("password", "sbagliata");
            // Click returns true for "A", so the A control submits the form just as the submit
            // button does.
            Assert.True(scene.Click("A"));
            Harness.Until(() => scene.Read("message") == "Email o password sbagliate.");
            // An empty password is refused on the client straight away. Enter on the password
            // field submits the form.
            scene.Type("password", "");
            scene.Enter("password");
            Assert.Equal("Scrivi la password.", scene.Read("message"));
            scene.Type("password", "password123");
            scene.Enter("password");
            Harness.Until(() => scene.Shown("base"));
            Assert.Equal("bea", scene.Read("note"));
        }

        // With server: false, Where.Server points at a DeadAddress port where nothing listens, and
        // the expected message includes that address.
        using (var none = new Harness(server: false))
        {
            var scene = Harness.Start();
            scene.Type("email", "bea@x.it");
            scene.Type("password", "password123");
            scene.Click("submit");
            Harness.Until(() => scene.Read("message") == $"Nessun server su {Where.Server}.");
        }
    }

    [Fact]
    public void J3_a_second_start_resumes_and_a_refused_token_is_forgotten()
    {
        using var run = new Harness();
        var first = Harness.Start();
        Harness.Register(first, "cid@x.it", "cid");
        Harness.Until(() => first.Shown("base"));

        // Loop.Reset drops the first scene's loop state, so the next Start acts like a fresh
        // launch that reads the same session.json.
        Loop.Reset();
        var second = Harness.Start();
        Harness.Until(() => second.Shown("base"));
        Assert.Equal("cid", second.Read("note"));

        var session = Path.Combine(run.Data, "session.json");
        // The file contents are kept so a version with a bad token can be written back later.
        var kept = File.ReadAllText(session);
        var server = Where.Server;
        Loop.Reset();
        Where.Server = Harness.DeadAddress();
        var offline = Harness.Start();
        // While the server cannot be reached, the stored session must not be deleted.
        Harness.Until(() => offline.Read("message").EndsWith("Avvialo e riprova."));
        Assert.True(File.Exists(session));

        Loop.Reset();
        Where.Server = server;
        // Swapping the stored token for "scaduto" makes the server refuse it. The client must then
        // delete session.json and fall back to the email form.
        File.WriteAllText(session, kept.Replace(StoredSession.Token(), "scaduto"));
        var refused = Harness.Start();
        Harness.Until(() => refused.Read("message") == "Il tuo accesso e' scaduto. Entra di nuovo.");
        Assert.False(File.Exists(session));
        Assert.True(refused.Shown("email"));
    }

    [Fact]
    public void J4_the_hub_opens_its_pages_B_backs_out_and_leaving_signs_out()
    {
        using var run = new Harness();
        var scene = Harness.Start();
        Harness.Register(scene, "dan@x.it", "dan");
        Harness.Until(() => scene.Shown("base"));
        // On the hub there is nothing to back out of, so B starts disabled.
        Assert.False(scene.Find<UnityEngine.UI.Button>("B").interactable);

        scene.Click("tile.classificata");
        Assert.True(scene.Shown("classificata"));
        Assert.Equal("CLASSIFICATA", scene.Read("crumb"));
        Assert.True(scene.Click("B"));
        Assert.True(scene.Shown("base"));

        scene.Click("leave");
        Harness.Until(() => scene.Shown("accesso"));
        // Leaving clears Signed.In and deletes the session file, unlike an unreachable server,
        // which keeps the file.
        Assert.False(Signed.In);
        Assert.False(File.Exists(Path.Combine(run.Data, "session.json")));
    }

    [Fact]
    public void J6_a_saved_team_comes_back_with_the_problems_the_rules_find()
    {
        using var run = new Harness();
        // The Runner exists only to host coroutines, and Loop.Wake starts stepping them.
        var runner = new GameObject("runner").AddComponent<Runner>();
        Loop.Wake();
        var granted = new Answer<SessionGranted>();
        runner.StartCoroutine(Accounts.Register("eve@x.it", "eve", "password123", granted));
        // The wait ends on either a value or a failure (Ok false), so a refused registration
        // cannot hang the test.
        Harness.Until(() => granted.Value is not null || !granted.Ok);
        var token = granted.Value.Token;

        var none = new Answer<TeamSheet>();
        runner.StartCoroutine(Accounts.LoadTeam(token, none));
        // A new account has no saved team, so LoadTeam reports a problem instead of a value.
        Harness.Until(() => !none.Ok);
        Assert.Equal("Non hai ancora salvato una squadra.", none.Problem);

        // The points are 6 + 252 + 252 = 510, exactly the total that StatPointRules allows, with
        // no single stat above 252.
        var sheet = new TeamSheet([new SheetEntry(new SpeciesId(37), [new MoveId(102)], new StatBlock(6, 252, 0, 0, 0, 252), new ItemId(1))]);
        var saved = new Answer<bool>();
        runner.StartCoroutine(Accounts.SaveTeam(token, sheet, saved));
        Harness.Until(() => saved.Value);
        var loaded = new Answer<TeamSheet>();
        runner.StartCoroutine(Accounts.LoadTeam(token, loaded));
        Harness.Until(() => loaded.Value is not null);
        Assert.True(loaded.Ok);
        // The sheets are compared by their TeamCodec encoding.
        Assert.Equal(TeamCodec.Write(sheet), TeamCodec.Write(loaded.Value));

        // There are 4 entries: the sheet twice, one with unknown species 999, and one with move
        // 777, item 50 and 300 points in one stat. The save must still succeed, and the rules are
        // reported only when the team is loaded back.
        var irregular = new TeamSheet([.. sheet.Party, .. sheet.Party, sheet.Party[0] with { Species = new SpeciesId(999) }, sheet.Party[0] with { Moves = [new MoveId(777)], Item = new ItemId(50), Points = new StatBlock(0, 300, 0, 0, 0, 0) }]);
        saved = new Answer<bool>();
        runner.StartCoroutine(Accounts.SaveTeam(token, irregular, saved));
        Harness.Until(() => saved.Value);
        loaded = new Answer<TeamSheet>();
        runner.StartCoroutine(Accounts.LoadTeam(token, loaded));
        Harness.Until(() => loaded.Value is not null);
        Assert.Equal(4, loaded.Value.Party.Count);
        // The problems are listed in one message, separated by "; ". The 300-point stat breaks the
        // 252 per-stat cap, which is reported as the points rule for species 37.
        Assert.Equal("La squadra salvata non e' piu' regolare: piu' di 3 creature; specie 999 sconosciuta; mossa 777 sconosciuta; strumento 50 sconosciuto; punti fuori regola per la specie 37", loaded.Problem);

        var refused = new Answer<bool>();
        // "nobody" is not a token the server issued, so the save is refused with the
        // expired-access message.
        runner.StartCoroutine(Accounts.SaveTeam("nobody", sheet, refused));
        Harness.Until(() => !refused.Ok);
        Assert.Equal("Il tuo accesso e' scaduto. Entra di nuovo.", refused.Problem);
    }
}
