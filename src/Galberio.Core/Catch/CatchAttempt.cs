/*
 * Immutable value bundle of catch rate, HP, status, seal and optional berry.
 */
using Galberio.Core.Contracts;


namespace Galberio.Core.Catch
{
	public readonly record struct CatchAttempt(
		int CatchRate,
		int MaxHp,
		int CurrentHp,
		StatusId? Status,
		SealId Seal,
		BerryId? Berry
	);
}
