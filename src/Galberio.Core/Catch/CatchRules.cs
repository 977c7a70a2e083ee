using System;
using System.Collections.Generic;
using System.Linq;
using Galberio.Core.Contracts;

namespace Galberio.Core.Catch;

/// <summary>A seal that can be thrown, and how much it multiplies the odds, in tenths.</summary>
public sealed record Seal(SealId Id, string Name, int MultiplierTenths);

/// <summary>A berry that can go with a throw, and how much it multiplies the odds, in tenths.</summary>
public sealed record Berry(BerryId Id, string Name, int MultiplierTenths);

/// <summary>How a throw came out: the odds, the shake threshold, the shakes held, and whether it caught.</summary>
public readonly record struct CatchOutcome(int Odds, int Threshold, int Shakes, bool Caught);

/// <summary>The seals and berries a catch may use, and what a status does to the odds.</summary>
public sealed class CatchRules
{
    public static readonly CatchRules Default = new(
        [
            new Seal(new SealId(1), "Resonance Seal", 10),
            new Seal(new SealId(2), "Echo Seal", 15),
            new Seal(new SealId(3), "Choir Seal", 20),
        ],
        [
            new Berry(new BerryId(1), "Lullberry", 15),
            new Berry(new BerryId(2), "Snareberry", 20),
        ]);

    private readonly Dictionary<SealId, Seal> _seals;
    private readonly Dictionary<BerryId, Berry> _berries;

    public CatchRules(IReadOnlyList<Seal> seals, IReadOnlyList<Berry> berries)
    {
        Seals = seals;
        _seals = seals.ToDictionary(s => s.Id);
        _berries = berries.ToDictionary(b => b.Id);
    }

    /// <summary>The seals in the order a player's stock lists them.</summary>
    public IReadOnlyList<Seal> Seals { get; }

    public bool Has(SealId seal) => _seals.ContainsKey(seal);

    public bool Has(BerryId berry) => _berries.ContainsKey(berry);

    /// <exception cref="ArgumentException">The rules hold no such seal.</exception>
    public Seal GetSeal(SealId seal) =>
        _seals.TryGetValue(seal, out var found) ? found : throw new ArgumentException($"no seal {seal.Value}", nameof(seal));

    /// <exception cref="ArgumentException">The rules hold no such berry.</exception>
    public Berry GetBerry(BerryId berry) =>
        _berries.TryGetValue(berry, out var found) ? found : throw new ArgumentException($"no berry {berry.Value}", nameof(berry));

    /// <summary>The status multiplier in tenths: sleep and rime 25, the others 15, none 10.</summary>
    public int StatusTenths(StatusId? status) => status switch
    {
        null => 10,
        StatusId.Sleep or StatusId.Rime => 25,
        _ => 15,
    };
}
