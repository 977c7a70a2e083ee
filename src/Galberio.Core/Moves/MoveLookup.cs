using Galberio.Core.Contracts;

namespace Galberio.Core.Moves;

/// <summary>
/// The move set behind <see cref="IMoveLookup"/>.
/// </summary>
public sealed class MoveLookup : IMoveLookup
{
    public static readonly MoveLookup Instance = new();

    /// <summary>
    /// The constructor is private, so Instance is the only instance.
    /// </summary>
    MoveLookup() { }

    public Move Get(MoveId id) => MoveSet.Get(id);
}
