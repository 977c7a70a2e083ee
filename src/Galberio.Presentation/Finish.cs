using Galberio.Core.Contracts;

namespace Galberio.Presentation;

/// <summary>The result reached the theatre, which then restores the chrome it hid.</summary>
/// <param name="Winner">Who won, or unset when nobody did.</param>
/// <param name="Reason">Why, which a sentence cannot always be deduced from.</param>
/// <param name="Text">What to say about it.</param>
public sealed record Finish
    (Side Winner, EndReason Reason, string Text, int Milliseconds) : Beat(Milliseconds);
