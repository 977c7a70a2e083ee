using Galberio.Core.Contracts;

namespace Galberio.Presentation;

/// <summary>A creature's hit points slide toward a new value over a spell.</summary>
/// <param name="Target">Whose meter moves.</param>
/// <param name="From">The displayed value before the move.</param>
/// <param name="To">The value it settles on.</param>
/// <param name="MaxHp">The full bar, to turn the change into a fraction.</param>
/// <param name="Healing">True when the move is upward.</param>
/// <param name="Milliseconds">How long the slide lasts.</param>
public sealed record Drain
    (Side Target, int From, int To, int MaxHp, bool Healing, int Milliseconds) : Beat(Milliseconds);
