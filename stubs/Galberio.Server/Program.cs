// A stand-in for the game's server (not rebuilt here): accounts, tokens and the team, kept in
// memory, and the /battle WebSocket, all through the project's own Core and Wire code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Galberio.Core.Battle;
using Galberio.Core.Content;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Core.Moves;
using Galberio.Core.Passives;
using Galberio.Wire;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Galberio.Server;

public static class Program
{
    /// <summary>Where the server listens: GALBERIO_SERVER_URL, else the client's default address.</summary>
    public static async Task Main() =>
        await GameServer.Build(Environment.GetEnvironmentVariable("GALBERIO_SERVER_URL") ?? "http://localhost:5199").RunAsync();
}

public sealed record Account(string Id, string Email, string Handle, byte[] Salt, byte[] Hash);

/// <summary>The routes the client calls.</summary>
public static class GameServer
{
    public const string ProblemsHeader = "X-Galberio-Team-Problems";
    private static readonly TimeSpan SessionLife = TimeSpan.FromDays(7);

    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        var accounts = new Dictionary<string, Account>(StringComparer.OrdinalIgnoreCase);
        var tokens = new Dictionary<string, (Account Account, DateTimeOffset Expires)>();
        var teams = new Dictionary<string, TeamSheet>();
        var gate = new object();
        var battles = new Matchmaker(id => { lock (gate) return teams.GetValueOrDefault(id); });

        Account Bearer(HttpRequest request)
        {
            string header = request.Headers.Authorization.ToString();
            if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
            return Holder(header["Bearer ".Length..]);
        }

        Account Holder(string token)
        {
            lock (gate)
            {
                if (!tokens.TryGetValue(token, out var held)) return null;
                if (held.Expires > DateTimeOffset.UtcNow) return held.Account;
                tokens.Remove(token);
                return null;
            }
        }

        string Grant(Account account)
        {
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var expires = DateTimeOffset.UtcNow + SessionLife;
            lock (gate) tokens[token] = (account, expires);
            return AccountCodec.Write(new SessionGranted(token, expires.ToUnixTimeSeconds(), new AccountIdentity(account.Id, account.Handle)));
        }

        app.MapPost("/account", async (HttpRequest request) =>
        {
            if (!AccountCodec.TryReadRegister(await Body(request), out var form, out _)) return Refuse(400, "bad_request");
            Account account;
            lock (gate)
            {
                if (accounts.ContainsKey(form.Email)) return Refuse(409, "email_taken");
                if (accounts.Values.Any(a => string.Equals(a.Handle, form.Handle, StringComparison.OrdinalIgnoreCase))) return Refuse(409, "handle_taken");
                var salt = RandomNumberGenerator.GetBytes(16);
                account = accounts[form.Email] = new Account(Guid.NewGuid().ToString(), form.Email, form.Handle, salt, Hash(form.Password, salt));
            }
            return Json(201, Grant(account));
        });

        app.MapPost("/session", async (HttpRequest request) =>
        {
            if (!AccountCodec.TryReadLogin(await Body(request), out var form, out _)) return Refuse(400, "bad_request");
            Account account;
            lock (gate) accounts.TryGetValue(form.Email, out account);
            if (account is null || !CryptographicOperations.FixedTimeEquals(account.Hash, Hash(form.Password, account.Salt)))
                return Refuse(401, "bad_credentials");
            return Json(200, Grant(account));
        });

        app.MapGet("/account", (HttpRequest request) => Bearer(request) is { } account
            ? Json(200, AccountCodec.Write(new AccountIdentity(account.Id, account.Handle)))
            : Refuse(401, "bad_token"));

        app.MapDelete("/session", (HttpRequest request) =>
        {
            if (Bearer(request) is null) return Refuse(401, "bad_token");
            lock (gate) tokens.Remove(request.Headers.Authorization.ToString()["Bearer ".Length..]);
            return Results.NoContent();
        });

        app.MapPut("/team", async (HttpRequest request) =>
        {
            if (Bearer(request) is not { } account) return Refuse(401, "bad_token");
            if (!TeamCodec.TryRead(await Body(request), out var sheet, out _)) return Refuse(400, "bad_team");
            lock (gate) teams[account.Id] = sheet;
            return Results.NoContent();
        });

        app.MapGet("/team", (HttpRequest request, HttpResponse response) =>
        {
            if (Bearer(request) is not { } account) return Refuse(401, "bad_token");
            TeamSheet sheet;
            lock (gate) teams.TryGetValue(account.Id, out sheet);
            if (sheet is null) return Refuse(404, "no_team");
            var problems = Problems(sheet);
            if (problems.Count > 0) response.Headers[ProblemsHeader] = string.Join("; ", problems);
            return Json(200, TeamCodec.Write(sheet));
        });

        app.Map("/battle", async (HttpContext context) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await battles.Serve(socket, Holder);
        });

        return app;
    }

    /// <summary>Each rule of the game's own code that a saved team breaks, in the player's words.</summary>
    public static List<string> Problems(TeamSheet sheet)
    {
        var problems = new List<string>();
        if (sheet.Party.Count > BattleSide.TeamSize) problems.Add($"piu' di {BattleSide.TeamSize} creature");
        foreach (var entry in sheet.Party)
        {
            if (!Roster.All.Any(s => s.Id == entry.Species)) problems.Add($"specie {entry.Species.Value} sconosciuta");
            foreach (var move in entry.Moves)
                if (!MoveSet.TryGet(move, out _)) problems.Add($"mossa {move.Value} sconosciuta");
            if (entry.Item is { } item && PassiveSet.Book.Instance.GetItem(item) is null) problems.Add($"strumento {item.Value} sconosciuto");
            if (!StatPointRules.Default.IsValid(entry.Points)) problems.Add($"punti fuori regola per la specie {entry.Species.Value}");
        }
        return problems;
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 10_000, HashAlgorithmName.SHA256, 32);

    private static async Task<string> Body(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    private static IResult Json(int status, string body) => Results.Text(body, "application/json", Encoding.UTF8, status);

    private static IResult Refuse(int status, string code) => Json(status, AccountCodec.WriteError(code));
}
