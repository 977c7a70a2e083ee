/*
 * Defines a passive effect record with value equality, pairing a stat identifier with an integer
 * percent.
 */
using Galberio.Core.Contracts;

namespace Galberio.Core.Passives;

public sealed record ScaleOwnStat(StatId Stat, int Percent) : PassiveEffect;
