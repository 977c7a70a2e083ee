/*
 * Round-trips one frame of each kind listed here through the codec that writes it and the codec
 * that reads it. The kinds are hello, client commands, server messages with nested battle events,
 * account requests and team sheets. It then checks that malformed input yields each codec's own
 * error text. The narration tests build a BattleView from a Matched snapshot and pass turns
 * through a BattleNarrator. They check the beats produced, the view state left behind, and that
 * every end reason closes with a distinct line. Side builds the snapshots both test classes share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Presentation;
using Galberio.Wire;
using Galberio.Wire.Json;
using Xunit;

namespace Galberio.Tests;

public class WireTests
{
    /// <summary>
    /// Random per run. The command and client readers take this id as an argument, so every value
    /// written and read in these tests carries the same id and record equality can hold.
    /// </summary>
    private static readonly BattleId Battle = new(Guid.NewGuid());

    /// <summary>
    /// The own side carries move lists and the other side carries null, so both present and absent
    /// moves are encoded. The second creature also pairs an empty list with null, and its name
    /// holds a quote, a backslash and a newline to exercise JSON escaping. Its 90 and 12 act as max
    /// and current hp, which the narration test's drain (12 to 0 of 90) depends on.
    /// </summary>
    internal static SideView Side(bool own) => new(1,
    [
        new BattleCreatureView("Rifflet", 37, 12, TypeId.Tide, null, 40, 40, null, own ? [new MoveView(102, 15, 15), new MoveView(20, 3, 20)] : null),
        new BattleCreatureView("Rifflord \"the\" \\ big\n", 38, 30, TypeId.Tide, TypeId.Stone, 90, 12, StatusId.Rime, own ? [] : null),
    ]);

    [Fact]
    public void Every_frame_written_by_one_side_reads_back_on_the_other()
    {
        // The non-ASCII character checks that the token survives writing and parsing unchanged.
        Assert.True(HelloCodec.TryRead(HelloCodec.Write("tok-é"), out var token));
        Assert.Equal("tok-é", token);

        BattleCommand[] commands = [new ChooseLead(Battle, 0, 2), new UseMove(Battle, 4, 3), new SwitchTo(Battle, 5, 1), new Forfeit(Battle, 6)];
        foreach (var command in commands)
        {
            // Client-written commands are read by the server-side reader. Commands are compared by
            // record equality.
            Assert.True(WireCodec.TryReadCommand(ClientCodec.Write(command), Battle, out var read, out _));
            Assert.Equal(command, read);
        }

        BattleEvent[] events =
        [
            new TurnBegan(Battle, 0, 1), new CreatureSwitched(Battle, 1, Core.Contracts.Side.A, 2), new MoveUsed(Battle, 2, Core.Contracts.Side.B, new MoveId(7)),
            new MoveMissed(Battle, 3, Core.Contracts.Side.A, new MoveId(8)), new DamageDealt(Battle, 4, Core.Contracts.Side.B, 13, Effectiveness.Devastating, true),
            new HealingApplied(Battle, 5, Core.Contracts.Side.A, 4), new StatusApplied(Battle, 6, Core.Contracts.Side.B, StatusId.Sleep),
            new StatusCleared(Battle, 7, Core.Contracts.Side.B, StatusId.Sleep), new StatStageChanged(Battle, 8, Core.Contracts.Side.A, StatId.SpDefense, -2),
            new CreatureFainted(Battle, 9, Core.Contracts.Side.B, 0), new TurnTimedOut(Battle, 10, Core.Contracts.Side.A, 2),
            new SealThrown(Battle, 11, Core.Contracts.Side.A, new SealId(1), 3, false), new BattleEnded(Battle, 12, Core.Contracts.Side.A, EndReason.Caught),
        ];
        ServerMessage[] messages =
        [
            new Queued(2), new Refused(RejectReason.IllegalMove), new Welcome("ada_99"), new Denied(DenyReason.BadTicket),
            new Matched(Battle, Core.Contracts.Side.B, BattlePhase.TeamPreview, 0, 0, Side(true), Side(false)),
            new Happened(events, BattlePhase.ForcedSwitch, 3, 1500),
        ];
        foreach (var message in messages)
        {
            // The codec's error string is the assert message, so a failure shows the reason.
            Assert.True(ClientCodec.TryRead(WireCodec.Write(message), Battle, out var read, out var error), error);
            // Compared by re-encoding rather than by record equality, because messages such as
            // Happened and Matched hold arrays and lists, which records compare by reference.
            Assert.Equal(WireCodec.Write(message), WireCodec.Write(read));
        }
        // The event array is checked element by element here, since the text comparison above
        // would not show which event differs.
        ClientCodec.TryRead(WireCodec.Write(messages[5]), Battle, out var happened, out _);
        Assert.Equal(events, ((Happened)happened).Events);

        // The expiry exceeds the int range, so it must be read as a 64-bit whole number to
        // round-trip.
        var granted = new SessionGranted("t0k", 1_900_000_000_123, new AccountIdentity("acc-1", "ada"));
        Assert.True(AccountCodec.TryReadSession(AccountCodec.Write(granted), out var session, out _));
        Assert.Equal(granted, session);
        Assert.True(AccountCodec.TryReadIdentity(AccountCodec.Write(granted.Account), out var who, out _));
        Assert.Equal(granted.Account, who);
        // The quote in the password checks escaping inside account frames.
        Assert.True(AccountCodec.TryReadRegister(AccountCodec.Write(new RegisterRequest("a@b", "ada", "pw\"x")), out var register, out _));
        Assert.Equal(new RegisterRequest("a@b", "ada", "pw\"x"), register);
        Assert.True(AccountCodec.TryReadLogin(AccountCodec.Write(new LoginRequest("a@b", "pw")), out var login, out _));
        Assert.Equal(new LoginRequest("a@b", "pw"), login);
        Assert.Equal("email_taken", AccountCodec.ReadError(AccountCodec.WriteError("email_taken")));

        // The second entry has no moves, zero stats and a null item, so empty arrays and an absent
        // item must survive the round trip.
        var sheet = new TeamSheet([new SheetEntry(new SpeciesId(37), [new MoveId(102), new MoveId(20)], new StatBlock(6, 252, 0, 0, 0, 252), new ItemId(3)),
            new SheetEntry(new SpeciesId(1), [], StatBlock.Zero, null)]);
        Assert.True(TeamCodec.TryRead(TeamCodec.Write(sheet), out var team, out _));
        Assert.Equal(TeamCodec.Write(sheet), TeamCodec.Write(team));
        // Re-encoded text alone could hide how the null item was read, so it is asserted directly.
        Assert.Null(team.Party[1].Item);
    }

    [Fact]
    public void Malformed_frames_give_the_codecs_own_errors()
    {
        // An empty token is rejected, and so is any tag other than hello.
        Assert.False(HelloCodec.TryRead("{\"t\":\"hello\",\"token\":\"\"}", out _));
        Assert.False(HelloCodec.TryRead("{\"t\":\"hi\",\"token\":\"x\"}", out _));

        // A missing field is reported by its name, in quotes.
        Assert.False(WireCodec.TryReadCommand("{\"t\":\"move\",\"turn\":1}", Battle, out _, out var missing));
        Assert.Equal("\"index\" is missing", missing);
        // 1.5 fails the whole-number check, so fractional numbers are not truncated into integer
        // fields.
        Assert.False(WireCodec.TryReadCommand("{\"t\":\"move\",\"turn\":1.5,\"index\":0}", Battle, out _, out var fraction));
        Assert.Contains("\"turn\" is not a whole number", fraction);
        // Tag matching is case-sensitive: "Move" is reported as unknown.
        Assert.False(WireCodec.TryReadCommand("{\"t\":\"Move\"}", Battle, out _, out var unknown));
        Assert.Equal("unknown command \"Move\"", unknown);
        // Truncated JSON is reported with the "not JSON: " prefix followed by the parser's text.
        Assert.False(WireCodec.TryReadCommand("[1,", Battle, out _, out var broken));
        Assert.StartsWith("not JSON: ", broken);
        // A tag that is not a string counts as missing.
        Assert.False(WireCodec.TryReadCommand("{\"t\":1}", Battle, out _, out var untagged));
        Assert.Equal("missing \"t\"", untagged);

        Assert.False(ClientCodec.TryRead("{\"t\":\"refused\",\"reason\":\"Nope\"}", Battle, out _, out var badEnum));
        Assert.Equal("\"reason\" has no RejectReason called \"Nope\"", badEnum);
        // Enums are read by name only. A numeric string such as "1" does not select a value.
        Assert.False(ClientCodec.TryRead("{\"t\":\"refused\",\"reason\":\"1\"}", Battle, out _, out _));
        // One unknown event inside the list fails the whole message.
        Assert.False(ClientCodec.TryRead("{\"t\":\"events\",\"phase\":\"Ended\",\"turn\":1,\"deadlineMs\":0,\"events\":[{\"seq\":0,\"t\":\"boom\"}]}", Battle, out _, out var badEvent));
        Assert.Equal("unknown event \"boom\"", badEvent);
        // Type mismatches name both the expected and the found JSON kind.
        Assert.False(ClientCodec.TryRead("{\"t\":\"welcome\",\"handle\":5}", Battle, out _, out var mistyped));
        Assert.Equal("\"handle\" should be string, is number", mistyped);
        Assert.False(ClientCodec.TryRead("{\"t\":\"later\"}", Battle, out _, out var later));
        Assert.Equal("unknown message \"later\"", later);

        // Without an account object the nested read reports the first field it needed, "id", and
        // that it found null.
        Assert.False(AccountCodec.TryReadSession("{\"token\":\"x\",\"expiresAt\":1}", out _, out var noAccount));
        Assert.Equal("expected an object holding \"id\", found null", noAccount);
        Assert.False(AccountCodec.TryReadLogin("[]", out _, out var notObject));
        Assert.Equal("expected an object", notObject);
        // ReadError returns null, not a message, when "error" is not a string.
        Assert.Null(AccountCodec.ReadError("{\"error\":3}"));

        // A frame with another tag yields false with a null error. This separates "not a team
        // frame" from "a malformed team frame".
        Assert.False(TeamCodec.TryRead("{\"t\":\"other\"}", out _, out var noError));
        Assert.Null(noError);
        Assert.False(TeamCodec.TryRead("{\"t\":\"team\",\"party\":[{\"species\":1}]}", out _, out var noMoves));
        Assert.Equal("\"moves\" is missing", noMoves);

        // Trailing content after a complete value is rejected, as is an unknown escape in the next
        // case.
        Assert.Throws<JsonException>(() => JsonValue.Parse("{\"a\":1} x"));
        Assert.Throws<JsonException>(() => JsonValue.Parse("\"\\q\""));
        Assert.Equal("\u0001\t", JsonValue.Parse("\"\\u0001\\t\"").AsString());
    }
}

public class NarrationTests
{
    private static readonly BattleId Battle = new(Guid.NewGuid());

    [Fact]
    public void A_turn_becomes_beats_in_order_and_updates_the_view()
    {
        // Side A holds the own snapshot, so Mine is the Rifflet team with visible moves.
        var view = new BattleView(new Matched(Battle, Side.A, BattlePhase.AwaitingActions, 1, 0, WireTests.Side(true), WireTests.Side(false)));
        var narrator = new BattleNarrator(view, Core.Moves.MoveLookup.Instance);
        var beats = narrator.Narrate(new Happened(
        [
            new CreatureSwitched(Battle, 0, Side.A, 0),
            new MoveUsed(Battle, 1, Side.A, new MoveId(20)),
            new DamageDealt(Battle, 2, Side.B, 30, Effectiveness.SuperEffective, true),
            new StatusApplied(Battle, 3, Side.A, StatusId.Paralysis),
            new StatStageChanged(Battle, 4, Side.B, StatId.SpAttack, -2),
            new HealingApplied(Battle, 5, Side.A, 100),
            new DamageDealt(Battle, 6, Side.A, 5, Effectiveness.Immune, false),
            new CreatureFainted(Battle, 7, Side.B, 1),
            new TurnBegan(Battle, 8, 2),
        ], BattlePhase.ForcedSwitch, 2, 900));

        // One event can give several beats. The critical hit line comes before the drain and the
        // effectiveness line after it. An immune hit gives only its "no effect" line and no Drain.
        // Names with escape characters pass through unchanged.
        Assert.Equal(
        [
            "SendOut:You sent out Rifflet!", "Strike:Rifflet used Snapstrike!", "Say:A critical hit!", "Drain", "Say:It's super effective!",
            "Say:Rifflet was paralysed!", "Say:Rifflord \"the\" \\ big\n's Sp. Attack fell harshly!", "Drain", "Say:Rifflet recovered health!",
            "Say:It had no effect on Rifflet...", "Faint:Rifflord \"the\" \\ big\n fainted!", "Say:— turn 2 —",
        ], beats.Select(Describe));
        // 30 damage against 12 hp of 90 clamps the drain at 0. Its duration comes from
        // DrainFor(30, 90).
        Assert.Equal(new Drain(Side.B, 12, 0, 90, false, BeatTiming.Default.DrainFor(30, 90)), beats[3]);
        // Using move 20, at index 1 of Rifflet's moves, lowers its PP from 3 to 2. The faint
        // leaves the foe's active hp at 0.
        Assert.Equal((0, 0, 2), (view.Mine.ActiveIndex, view.Theirs.Active.Hp, view.Mine.Active.PpOf(1)));
        Assert.Equal((StatusId?)StatusId.Paralysis, view.Mine.Active.Status);
        // Turn, phase and deadline come from the Happened envelope, not from the TurnBegan event.
        Assert.Equal((2, BattlePhase.ForcedSwitch, 900), (view.Turn, view.Phase, view.DeadlineMs));
        // A drain of the full 100 of 100 is capped at DrainMaxMs.
        Assert.Equal(BeatTiming.Default.DrainMaxMs, BeatTiming.Default.DrainFor(100, 100));
    }

    [Fact]
    public void Each_end_reason_has_its_own_closing_line()
    {
        var lines = new Dictionary<EndReason, string>();
        foreach (var reason in Enum.GetValues<EndReason>())
        {
            // Each reason gets a fresh view, so no earlier end state leaks in. The viewer is Side
            // B and the winner is also Side B.
            var view = new BattleView(new Matched(Battle, Side.B, BattlePhase.AwaitingActions, 1, 0, WireTests.Side(true), WireTests.Side(false)));
            var beats = new BattleNarrator(view, Core.Moves.MoveLookup.Instance).Narrate(new Happened([new BattleEnded(Battle, 0, Side.B, reason)], BattlePhase.Ended, 1, 0));
            lines[reason] = Assert.IsType<Finish>(beats.Single()).Text;
            Assert.True(view.IsOver);
            Assert.Equal(reason, view.Reason);
        }
        // All six closing lines must differ. Two reasons sharing a line would lower this count.
        Assert.Equal(6, lines.Values.Distinct().Count());
        Assert.Equal("The seal held. It is yours.", lines[EndReason.Caught]);
        // Forfeit with the viewer as winner gives the opponent-gave-up line.
        Assert.Equal("The opponent gave up.", lines[EndReason.Forfeit]);
    }

    /// <summary>
    /// Beats with text become "Kind:Text"; any other beat, such as Drain, becomes its type name.
    /// </summary>
    private static string Describe(Beat beat) => beat switch
    {
        Say s => "Say:" + s.Text,
        SendOut s => "SendOut:" + s.Text,
        Strike s => "Strike:" + s.Text,
        Faint f => "Faint:" + f.Text,
        _ => beat.GetType().Name,
    };
}
