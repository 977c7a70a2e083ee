using Galberio.Core.Contracts;

namespace Galberio.Core.Moves;

/// <summary>Where the engine finds a move's data by its id.</summary>
public interface IMoveLookup
{
    Move Get(MoveId id);
}
