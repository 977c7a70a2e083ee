using Galberio.Core.Contracts;

namespace Galberio.Presentation;

/// <summary>One moment of a narrated turn, held for its own time.</summary>
public abstract record Beat(int Milliseconds);

/// <summary>A line to read.</summary>
public sealed record Say(string Text, int Milliseconds) : Beat(Milliseconds);

/// <summary>A creature comes onto the field.</summary>
/// <param name="Side">Whose creature.</param>
/// <param name="Slot">Its place in that side's order.</param>
/// <param name="Name">Its name.</param>
/// <param name="Text">Often "X sent out Y!".</param>
public sealed record SendOut(Side Side, int Slot, string Name, string Text, int Milliseconds) : Beat(Milliseconds);

/// <summary>A creature uses a move: the attacker lunges at its target.</summary>
public sealed record Strike(Side Attacker, MoveId Move, string Text, int Milliseconds) : Beat(Milliseconds);
