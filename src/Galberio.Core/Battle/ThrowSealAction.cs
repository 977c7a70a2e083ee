using Galberio.Core.Contracts;

namespace Galberio.Core.Battle
{
    /// <summary>
    /// The chosen action to throw a Seal at the wild creature: which Seal, plus an
    /// optional extra Berry (at most one <see cref="BerryId"/> per action).
    /// </summary>
    /// <param name="Seal">Which Seal to throw.</param>
    /// <param name="Berry">An optional Berry to apply alongside the Seal, or <c>null</c>.</param>
    public sealed record ThrowSealAction(SealId Seal, BerryId? Berry) : BattleAction;
}
