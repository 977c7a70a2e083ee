using System;
using Galberio.Core.Contracts;

namespace Galberio.Core.Model;

/// <summary>
/// Whose hands a creature passed through: who first owned it, when and where
/// it was caught, whether it came from an elite apparition, and its ranked wins.
/// </summary>
public sealed record Provenance(
    PlayerId OriginalOwner,
    DateTimeOffset CaughtAt,
    ZoneId CaughtIn,
    bool FromEliteApparition,
    int RankedWins);
