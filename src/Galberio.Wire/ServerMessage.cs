using System.Collections.Generic;
using Galberio.Core.Contracts;

namespace Galberio.Wire
{
    /// <summary>Everything the server says to a client, one message per frame.</summary>
    public abstract record ServerMessage;

    /// <summary>Waiting for an opponent, at this place in the queue.</summary>
    public sealed record Queued(int Position) : ServerMessage;

    /// <summary>A battle has begun: whose side is whose, and both teams as this player may see them.</summary>
    public sealed record Matched(BattleId Battle, Side You, BattlePhase Phase, int Turn, int DeadlineMs, SideView Yours, SideView Theirs) : ServerMessage;

    /// <summary>What the battle did, and the phase and turn it is now in.</summary>
    public sealed record Happened(IReadOnlyList<BattleEvent> Events, BattlePhase Phase, int Turn, int DeadlineMs) : ServerMessage;

    /// <summary>The last command was turned away.</summary>
    public sealed record Refused(RejectReason Reason) : ServerMessage;

    /// <summary>The hello was taken: the server knows this player by this handle.</summary>
    public sealed record Welcome(string Handle) : ServerMessage;

    /// <summary>The hello was turned away; the server closes the connection.</summary>
    public sealed record Denied(DenyReason Reason) : ServerMessage;

    /// <summary>One of a creature's moves, with the PP it has left and its full PP.</summary>
    public sealed record MoveView(int Id, int Pp, int MaxPp);
}
