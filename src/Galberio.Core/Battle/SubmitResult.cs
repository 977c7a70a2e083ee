using System;
using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Core.Battle;

// --- Public types ----------------------------------------------------------

/// <summary>
/// Outcome of unlocking an action. When <see cref="Accepted"/> the events were applied
/// to the authoritative battle; apply them 1:1, exactly as if you had resolved locally.
/// </summary>
public sealed record SubmitResult(RejectReason? Rejected, IReadOnlyList<BattleEvent> Events)
{
    /// <summary>
    /// One shared empty list for every event-less result, so Events is never null and these results
    /// allocate no list.
    /// </summary>
    internal static readonly IReadOnlyList<BattleEvent> Nothing = Array.Empty<BattleEvent>();

    /// <summary>
    /// A refusal never carries events, so Events is always empty when Accepted is false.
    /// </summary>
    internal static SubmitResult Refuse(RejectReason reason) => new(reason, Nothing);

    /// <summary>Ack-only result: the action is queued but other humans are still choosing; the whole tick applies later on a peer's unlock. Never refused.</summary>
    internal static SubmitResult Waiting() => new(null, Nothing);

    /// <summary>True whenever the action was not refused, that is when <see cref="Rejected"/> is null. An ack-only (waiting) result is also accepted, with no events.</summary>
    public bool Accepted => Rejected is null;
}
