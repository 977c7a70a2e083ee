using System;

namespace Galberio.Presentation;

/// <summary>How long each beat is held, gathered in one place.</summary>
/// <remarks>
/// A game's rhythm belongs neither to its core nor to any one host, so it lives here, where it can be tuned without touching either.
/// A drain's length is <c>DrainMinMs + DrainPerTenthMs * (10 * amount / maxHp)</c>, one step per tenth of the bar so the length reads off the meter rather than off a formula, capped at <see cref="DrainMaxMs"/>; <see cref="DrainFor"/> is the same rule in one place.
/// </remarks>
public sealed record BeatTiming
{
    /// <summary>The ordinary timing.</summary>
    public static readonly BeatTiming Default = new
        (
            MessageMs: 1100,
            SendOutMs: 800,
            StrikeMs: 450,
            DrainPerTenthMs: 130,
            DrainMinMs: 320,
            DrainMaxMs: 1400,
            FaintMs: 900,
            TurnMs: 500,
            FinishMs: 2400);

    /// <param name="MessageMs">How long a message stays. This is the ordinary wait between the moves of a turn.</param>
    /// <param name="SendOutMs">How long a send-out is held before what it triggers starts.</param>
    /// <param name="StrikeMs">How long a strike or a miss is held.</param>
    /// <param name="DrainPerTenthMs">Added for each tenth of the bar a drain moves across.</param>
    /// <param name="DrainMinMs">The least a drain takes, so a one-percent change still reads.</param>
    /// <param name="DrainMaxMs">The most a drain takes, so a full reset reads.</param>
    /// <param name="FaintMs">How long a creature's fall is held.</param>
    /// <param name="TurnMs">How long the pause at the turn's end is held.</param>
    /// <param name="FinishMs">How long the end is held before the fight is shut away.</param>
    public BeatTiming
        (int MessageMs, int SendOutMs, int StrikeMs, int DrainPerTenthMs, int DrainMinMs, int DrainMaxMs, int FaintMs,
         int TurnMs, int FinishMs)
    {
        // Each parameter shares its property's name, so the this. prefix is what sends the value
        // to the property. Without it the parameter is assigned to itself and the property stays
        // zero.
        this.MessageMs = MessageMs;
        this.SendOutMs = SendOutMs;
        this.StrikeMs = StrikeMs;
        this.DrainPerTenthMs = DrainPerTenthMs;
        this.DrainMinMs = DrainMinMs;
        // With Default, DrainFor(35, 100) counts 3 whole tenths: 320 + 3 * 130 = 710 ms. A full
        // bar gives 320 + 1300 = 1620, which is held to 1400. A change under a tenth floors to 0
        // tenths and takes just DrainMinMs.
        this.DrainMaxMs = DrainMaxMs;
        this.FaintMs = FaintMs;
        this.TurnMs = TurnMs;
        this.FinishMs = FinishMs;
    }

    /// <summary>How long a message stays. This is the ordinary wait between the moves of a turn.</summary>
    public int MessageMs { get; init; }

    /// <summary>How long a send-out is held before what it triggers starts.</summary>
    public int SendOutMs { get; init; }

    /// <summary>How long a strike or a miss is held.</summary>
    public int StrikeMs { get; init; }

    /// <summary>Added for each tenth of the bar a drain moves across.</summary>
    public int DrainPerTenthMs { get; init; }

    /// <summary>The least a drain takes, so a one-percent change still reads.</summary>
    public int DrainMinMs { get; init; }

    /// <summary>The most a drain takes, so a full reset reads.</summary>
    public int DrainMaxMs { get; init; }

    /// <summary>How long a creature's fall is held.</summary>
    public int FaintMs { get; init; }

    /// <summary>How long the pause at the turn's end is held.</summary>
    public int TurnMs { get; init; }

    /// <summary>How long the end is held before the fight is shut away.</summary>
    public int FinishMs { get; init; }

    /// <summary>
    /// How long a drain of <paramref name="amount"/> across a bar of <paramref name="maxHp"/> takes, counted in whole tenths and capped.
    /// </summary>
    public int DrainFor(int amount, int maxHp) =>
        maxHp <= 0 ? DrainMinMs : Math.Min(DrainMinMs + (10 * amount / maxHp) * DrainPerTenthMs, DrainMaxMs);

    /// <summary>
    /// The out parameters keep the constructor's order, so a positional deconstruction can be
    /// passed straight back to the constructor and yields an equal record.
    /// </summary>
    public void Deconstruct
        (out int MessageMs, out int SendOutMs, out int StrikeMs, out int DrainPerTenthMs, out int DrainMinMs,
         out int DrainMaxMs, out int FaintMs, out int TurnMs, out int FinishMs)
    {
        MessageMs = this.MessageMs;
        SendOutMs = this.SendOutMs;
        StrikeMs = this.StrikeMs;
        DrainPerTenthMs = this.DrainPerTenthMs;
        DrainMinMs = this.DrainMinMs;
        DrainMaxMs = this.DrainMaxMs;
        FaintMs = this.FaintMs;
        TurnMs = this.TurnMs;
        FinishMs = this.FinishMs;
    }
}
