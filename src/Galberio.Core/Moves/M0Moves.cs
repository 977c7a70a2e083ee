using Galberio.Core.Contracts;

namespace Galberio.Core.Moves;

/// <summary>
/// The M0 move set behind <see cref="IMoveLookup"/>.
/// </summary>
public sealed class M0Moves : IMoveLookup
{
    public static readonly M0Moves Instance = new();

    /// <summary>
    /// The constructor is private, so Instance is the only instance.
    /// </summary>
    M0Moves() { }

    public Move Get(MoveId id) => M0MoveSet.Get(id);
}
