/*
 * Defines a passive effect as a record, compared by value, holding an optional status identifier.
 */
using Galberio.Core.Contracts;

namespace Galberio.Core.Passives;

public sealed record ImmuneToStatus(StatusId? Status) : PassiveEffect;
