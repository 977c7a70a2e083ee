using Galberio.Core.Contracts;

namespace Galberio.Presentation;

/// <summary>A creature faints: its meter empties and its sprite falls away.</summary>
/// <param name="Side">The fainter's side.</param>
/// <param name="Slot">The fainter's place in that side's order.</param>
/// <param name="Text">Often "X fainted!".</param>
public sealed record Faint(Side Side, int Slot, string Text, int Milliseconds) : Beat(Milliseconds);
