using System;
using System.Collections.Generic;
using Galberio.Core.Battle;

namespace Galberio.Core.Catch;

/// <summary>
/// The pure arithmetic of a catch — the odds of securing the target, and the shakes the ball makes
/// resolving them — as plain functions, holding no state beyond what they are given.
///
/// Every division is an integer division and rounds down, in the order written.
/// </summary>
public static class CatchCalculator
{
    /// <summary>
    /// The odds above which the ball secures the target with every shake held.
    /// </summary>
    public const int GuaranteedAbove = 254;

    /// <summary>
    /// The shakes a ball makes resolving a capture: one roll against the shake threshold, made four times.
    /// </summary>
    public const int ShakesRequired = 4;

    /// <summary>
    /// The number of values a shake is rolled over. A shake is held when its roll falls below the
    /// threshold, which is a share of this number.
    /// </summary>
    public const int ShakeResolution = 65_536;

    /// <summary>
    /// The numerator the odds are divided into before the fourth root is taken: 255 × 65,536.
    /// </summary>
    private const int OddsScale = 16_711_680;

    /// <summary>
    /// The numerator the fourth root is divided into to give the shake threshold: 65,535 × 16.
    /// </summary>
    private const int ShakeScale = 1_048_560;

    /// <summary>The odds of the ball securing the target, on the scale of <see cref="GuaranteedAbove"/>.</summary>
    /// <param name="attempt">The throw being resolved.</param>
    /// <param name="rules">The tables supplying the ball's and the berry's multipliers.</param>
    /// <returns>
    /// A value above <see cref="GuaranteedAbove"/> when the throw cannot fail.
    /// </returns>
    /// <exception cref="ArgumentNullException"><paramref name="rules"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="attempt"/> carries no maximum hit points to fall from.
    /// </exception>
    public static int Odds(CatchAttempt attempt, CatchRules rules)
    {
        if (rules is null)
        {
            throw new ArgumentNullException(nameof(rules));
        }

        if (attempt.MaxHp <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(attempt),
                attempt.MaxHp,
                "a target with no maximum hit points cannot be thrown at"
            );
        }

        // Clamping hp to between 1 and MaxHp keeps the health factor between MaxHp and 3 × MaxHp −
        // 2. A fainted or overhealed value cannot push the odds past a one-hit-point target or
        // below a full-health one.
        var hp = Math.Min(Math.Max(attempt.CurrentHp, 1), attempt.MaxHp);
        var seal = rules.GetSeal(attempt.Seal).MultiplierTenths;
        // With no berry the factor is 10 tenths, so it leaves the odds unchanged.
        var berry = attempt.Berry is { } kind ? rules.GetBerry(kind).MultiplierTenths : 10;

        // Dividing after each factor, in this order, is what fixes the result; reordering changes
        // the rounding. Example: rate 45, ball and status and berry at 10 tenths, MaxHp 100, hp 1:
        // 45 × 298 / 300 = 44. At full health it gives 45 × 100 / 300 = 15.
        return attempt.CatchRate * seal / 10 * (3 * attempt.MaxHp - 2 * hp) / (3 * attempt.MaxHp)
              * rules.StatusTenths(attempt.Status) / 10 * berry / 10;
    }

    /// <summary>
    /// The value each shake roll must fall below in order to count as held:
    /// <c>1,048,560 / fourth root(16,711,680 / odds)</c>, a whole number out of
    /// <see cref="ShakeResolution"/>. Above <see cref="GuaranteedAbove"/> it is
    /// <see cref="ShakeResolution"/> itself, so every shake is held.
    /// </summary>
    /// <param name="odds">The odds of securing the target, as <see cref="Odds"/> reports them.</param>
    /// <returns>
    /// A value in <c>[0, ShakeResolution]</c>. Non-positive odds report zero: no shake is ever held.
    /// </returns>
    public static int ShakeThreshold(int odds)
    {
        if (odds <= 0)
        {
            return 0;
        }

        // At 254 the formula still gives only 65,535, one short of ShakeResolution, so a roll of
        // 65,535 would fail. Only odds above 254 hold every shake.
        if (odds > GuaranteedAbove)
        {
            return ShakeResolution;
        }

        // Here odds are at most 254, so the quotient is at least 65,794 and the root at least 16,
        // never zero. Example: odds 44 gives 16,711,680 / 44 = 379,810; its root is 616, then 24;
        // 1,048,560 / 24 = 43,690.
        var root = Sqrt(Sqrt(OddsScale / odds));
        return ShakeScale / root;
    }

    /// <summary>
    /// Resolves a throw by drawing four shakes of 65,536 values each from <paramref name="rng"/> and
    /// comparing them against the threshold the odds allow.
    /// </summary>
    /// <param name="attempt">The throw being resolved.</param>
    /// <param name="rules">The tables supplying the ball's and the berry's multipliers.</param>
    /// <param name="rng">The generator the shakes are drawn from.</param>
    /// <param name="outcome">How many shakes were held, and whether the target was caught.</param>
    /// <returns>The generator after the four shakes, for the battle to carry forward.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="rules"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="attempt"/> carries no maximum hit points to fall from.
    /// </exception>
    public static Rng Resolve(CatchAttempt attempt, CatchRules rules, Rng rng, out CatchOutcome outcome)
    {
        var shakes = new int[ShakesRequired];
        // All four shakes are drawn even when an early one fails. The generator therefore always
        // advances by the same four draws.
        for (var i = 0; i < shakes.Length; i++)
        {
            rng = rng.Range(ShakeResolution, out shakes[i]);
        }

        outcome = ResolveExact(attempt, rules, shakes);
        return rng;
    }

    /// <summary>
    /// Resolves a throw against shakes that are already decided — <see cref="Resolve"/>'s comparison,
    /// without the generator.
    /// </summary>
    /// <param name="attempt">The throw being resolved.</param>
    /// <param name="rules">The tables supplying the ball's and the berry's multipliers.</param>
    /// <param name="rolls">
    /// The four shakes, each <em>below</em> <see cref="ShakeResolution"/>, in the order they are made.
    /// </param>
    /// <returns>How many shakes were held, and whether the target was caught.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="rules"/> or <paramref name="rolls"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">
    /// <paramref name="rolls"/> does not carry exactly <see cref="ShakesRequired"/> shakes.
    /// </exception>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="attempt"/> carries no maximum hit points to fall from.
    /// </exception>
    public static CatchOutcome ResolveExact(
        CatchAttempt attempt,
        CatchRules rules,
        IReadOnlyList<int> rolls
    )
    {
        if (rolls is null)
        {
            throw new ArgumentNullException(nameof(rolls));
        }

        // Rolls are checked before the odds are computed, so a wrong count is reported even when
        // rules is null.
        if (rolls.Count != ShakesRequired)
        {
            throw new ArgumentException(
                $"a throw resolves over exactly {ShakesRequired} rolls, got {rolls.Count}",
                nameof(rolls)
            );
        }

        var odds = Odds(attempt, rules);
        var threshold = ShakeThreshold(odds);

        var shakes = 0;
        // Shakes are counted up to the first roll at or above the threshold; rolls after it are
        // never looked at.
        while (shakes < ShakesRequired && rolls[shakes] < threshold)
        {
            shakes++;
        }

        // The target is caught only when all four shakes held.
        return new CatchOutcome(odds, threshold, shakes, shakes == ShakesRequired);
    }

    /// <summary>
    /// This is the integer square root, rounded down, found by Newton's method. It returns 0 for
    /// zero or negative input.
    /// </summary>
    private static int Sqrt(int value)
    {
        if (value <= 0)
        {
            return 0;
        }

        var guess = value;
        // This is the first Newton step taken from guess = value. For value 1 it equals the guess,
        // so the loop is skipped and 1 is returned.
        var next = (guess + 1) / 2;
        // Once the step stops decreasing, guess is the floor of the root. For example, 616 gives
        // 24, since 24² = 576 and 25² = 625.
        while (next < guess)
        {
            guess = next;
            next = (guess + value / guess) / 2;
        }

        return guess;
    }
}
