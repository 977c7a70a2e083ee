// A stand-in for the game's server: the /battle WebSocket. Pairs players two by two and runs each
// battle through the project's own BattleSession and Wire codecs; no turn clock.
using System;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Galberio.Core.Battle;
using Galberio.Core.Content;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Core.Moves;
using Galberio.Wire;

namespace Galberio.Server;

public sealed class Matchmaker
{
    /// <summary>The level every ranked creature fights at.</summary>
    public const int RankedLevel = 50;

    private readonly Func<string, TeamSheet> _teamOf;
    private readonly object _gate = new();
    private Player _waiting;

    /// <param name="teamOf">The team an account saved, or null.</param>
    public Matchmaker(Func<string, TeamSheet> teamOf) => _teamOf = teamOf;

    private sealed class Player(WebSocket socket, Account account)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);
        public Account Account { get; } = account;
        public WebSocket Socket { get; } = socket;
        public Match Match;
        public Side Side;

        public async Task Send(ServerMessage message)
        {
            await _sending.WaitAsync();
            try
            {
                if (Socket.State == WebSocketState.Open)
                    await Socket.SendAsync(Encoding.UTF8.GetBytes(WireCodec.Write(message)), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (WebSocketException) { }
            finally { _sending.Release(); }
        }
    }

    private sealed record Match(BattleSession Session, Player A, Player B)
    {
        public Player Other(Side side) => side == Side.A ? B : A;
    }

    /// <summary>One connection from hello to close.</summary>
    public async Task Serve(WebSocket socket, Func<string, Account> holder)
    {
        var hello = await Read(socket);
        var account = hello is not null && HelloCodec.TryRead(hello, out var token) ? holder(token) : null;
        var me = new Player(socket, account);
        if (account is null)
        {
            await me.Send(new Denied(DenyReason.BadTicket));
            try { await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "denied", CancellationToken.None); }
            catch (WebSocketException) { }
            return;
        }
        await me.Send(new Welcome(account.Handle));

        Player opponent;
        lock (_gate)
        {
            opponent = _waiting is { Socket.State: WebSocketState.Open } ? _waiting : null;
            _waiting = opponent is null ? me : null;
        }
        if (opponent is null) await me.Send(new Queued(1));
        else await Start(opponent, me);

        for (string frame; (frame = await Read(socket)) is not null;)
        {
            var match = me.Match;
            if (match is null || !WireCodec.TryReadCommand(frame, match.Session.State.Id, out var command, out _)) continue;
            SubmitResult result;
            lock (match) result = match.Session.Submit(me.Side, command);
            if (!result.Accepted) await me.Send(new Refused(result.Rejected.Value));
            else await Tell(match, result);
        }

        lock (_gate) if (_waiting == me) _waiting = null;
        if (me.Match is { } left)
        {
            SubmitResult gone;
            lock (left) gone = left.Session.Disconnected(me.Side);
            if (gone.Accepted) await Tell(left, gone);
        }
    }

    private async Task Start(Player a, Player b)
    {
        var state = BattleState.Start(new BattleId(Guid.NewGuid()), SideOf(a.Account), SideOf(b.Account), (ulong)Random.Shared.NextInt64(1, long.MaxValue));
        var match = new Match(new BattleSession(new BattleEngine(MoveLookup.Instance), state), a, b);
        (a.Side, b.Side) = (Side.A, Side.B);
        (a.Match, b.Match) = (match, match);
        foreach (var player in new[] { a, b })
            await player.Send(new Matched(state.Id, player.Side, state.Phase, state.Turn, 0,
                SideView.Of(state[player.Side], true, MoveLookup.Instance),
                SideView.Of(state[BattleState.Other(player.Side)], false, MoveLookup.Instance)));
    }

    /// <summary>The account's saved team when it keeps the rules, else the roster's first three species.</summary>
    private BattleSide SideOf(Account account)
    {
        var sheet = _teamOf(account.Id);
        if (sheet is { Party.Count: > 0 } && GameServer.Problems(sheet).Count == 0)
            return Loadout.Side(sheet, Roster.Get, MoveLookup.Instance, RankedLevel);
        return Loadout.Side(Roster.All.Take(BattleSide.TeamSize).ToList(), Roster.SuggestedPoints, MoveLookup.Instance, RankedLevel);
    }

    private static async Task Tell(Match match, SubmitResult result)
    {
        if (result.Events.Count == 0) return;
        var state = match.Session.State;
        var news = new Happened(result.Events, state.Phase, state.Turn, 0);
        await match.A.Send(news);
        await match.B.Send(news);
    }

    private static async Task<string> Read(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var frame = new MemoryStream();
        try
        {
            while (true)
            {
                var got = await socket.ReceiveAsync(buffer, CancellationToken.None);
                if (got.MessageType == WebSocketMessageType.Close) return null;
                frame.Write(buffer, 0, got.Count);
                if (got.EndOfMessage) return Encoding.UTF8.GetString(frame.ToArray());
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException) { return null; }
    }
}
