/*
 * Converts between wire frames and protocol values in fixed directions: TryReadCommand parses a
 * JSON frame into one of four BattleCommand records, and Write renders a ServerMessage as a JSON
 * string. Reading reports bad input by returning false with a reason; a parse failure, a missing
 * tag, an unknown command and any JsonException raised while fields are read all end that way.
 * Writing fills one JsonWriter, with WriteSide, WriteEvent and WriteNullableEnum writing the
 * nested parts, and throws for any message or event type that has no case. Values such as phase,
 * side, status and reason go out as their ToString text, so that text is what clients see.
 */
using Galberio.Core.Contracts;
using Galberio.Wire.Json;

namespace Galberio.Wire
{
    /// <summary>
    /// Turns the wire protocol's frames into and out of .NET values.
    ///
    /// The direction split mirrors the protocol and is enforced in the signatures:
    /// commands come only in, and frames go only out. Nothing writes a command; nothing reads a
    /// snapshot or an event.
    /// </summary>
    public static class WireCodec
    {
        /// <summary>Reads one command frame. Returns false, with a reason, on anything off.</summary>
        public static bool TryReadCommand(string frame, BattleId battle, out BattleCommand command, out string? error)
        {
            // An out parameter must be assigned on every path; on a false return command stays
            // null, so callers read it only after true.
            command = null!;
            error = null;
            // The parser's own message, with its position, is kept after the prefix, e.g. "not
            // JSON: the document ended early".
            if (!JsonValue.TryParse(frame, out var document, out var parseError))
            {
                error = "not JSON: " + parseError;
                return false;
            }
            if (document.Kind != JsonKind.Object)
            {
                error = "expected an object";
                return false;
            }
            // A tag that is present but not a string, such as {"t":5}, gets the same message as an
            // absent one.
            if (!document.TryGet("t", out var tag) || tag.Kind != JsonKind.String)
            {
                error = "missing \"t\"";
                return false;
            }
            // The battle id is a parameter, not a frame field, so the frame cannot choose which
            // battle a command targets; only the turn and the slot or move index come from the
            // JSON.
            try
            {
                switch (tag.AsString())
                {
                    // For {"t":"move","turn":3,"index":1} the result is UseMove(battle, 3, 1);
                    // members other than those named for the tag are never read.
                    case "lead": command = new ChooseLead(battle, document.Int("turn"), document.Int("slot")); return true;
                    case "move": command = new UseMove(battle, document.Int("turn"), document.Int("index")); return true;
                    case "switch": command = new SwitchTo(battle, document.Int("turn"), document.Int("slot")); return true;
                    case "forfeit": command = new Forfeit(battle, document.Int("turn")); return true;
                    // Tags match ordinally and case-sensitively, so "Move" or "MOVE" lands here as
                    // unknown.
                    default: error = "unknown command \"" + tag.AsString() + "\""; return false;
                }
            }
            catch (JsonException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Writes one frame, ready to send. Nothing can accept a command.</summary>
        public static string Write(ServerMessage message)
        {
            // Each frame is one object, and every case writes its "t" tag before any other member.
            var json = new JsonWriter();
            json.StartObject();
            switch (message)
            {
                case Queued q:
                    json.String("t", "queued");
                    json.Number("position", q.Position);
                    break;

                case Matched m:
                    json.String("t", "matched");
                    // The battle id goes out as text from Value.ToString(), not as a JSON number.
                    json.String("battle", m.Battle.Value.ToString());
                    json.String("you", m.You.ToString());
                    json.String("phase", m.Phase.ToString());
                    json.Number("turn", m.Turn);
                    json.Number("deadlineMs", m.DeadlineMs);
                    // Each side is a nested object named yours or theirs with the same shape,
                    // written by WriteSide.
                    WriteSide(json, "yours", m.Yours);
                    WriteSide(json, "theirs", m.Theirs);
                    break;

                case Happened h:
                    json.String("t", "events");
                    json.String("phase", h.Phase.ToString());
                    json.Number("turn", h.Turn);
                    json.Number("deadlineMs", h.DeadlineMs);
                    // Events keep the order of h.Events, and each one carries its own seq taken
                    // from the event itself.
                    json.StartArray("events");
                    foreach (var e in h.Events) WriteEvent(json, e);
                    json.EndArray();
                    break;

                case Refused r:
                    json.String("t", "refused");
                    json.String("reason", r.Reason.ToString());
                    break;

                case Welcome w:
                    json.String("t", "welcome");
                    json.String("handle", w.Handle);
                    break;

                case Denied d:
                    json.String("t", "denied");
                    json.String("reason", d.Reason.ToString());
                    break;

                default:
                    // A message type without a case throws here instead of producing a frame with
                    // no tag, so a new kind of message can't be sent until it has a case.
                    throw new System.ArgumentOutOfRangeException(nameof(message), message, "No wire form for this message.");
            }
            json.EndObject();
            return json.ToString();
        }

        /// <summary>
        /// Writes a named object holding the active slot number and a team array with one object
        /// per creature: identity, level, types, hit points, status and moves.
        /// </summary>
        private static void WriteSide(JsonWriter json, string name, SideView side)
        {
            json.StartObject(name);
            json.Number("active", side.Active);
            json.StartArray("team");
            foreach (var c in side.Team)
            {
                json.StartObject();
                json.String("name", c.Name);
                json.Number("species", c.Species);
                json.Number("level", c.Level);
                json.String("type1", c.Type1.ToString());
                // type2 and status are always written, as null when there is no value, so together
                // with moves every creature object has the same set of keys.
                WriteNullableEnum(json, "type2", c.Type2);
                json.Number("maxHp", c.MaxHp);
                // The property is CurrentHp, but its wire name is hp, next to maxHp.
                json.Number("hp", c.CurrentHp);
                WriteNullableEnum(json, "status", c.Status);

                // null rather than absent: "absent" would read as "the three moves you don't see",
                // and a client would list those on the strength of it.
                if (c.Moves is null)
                {
                    json.Null("moves");
                }
                else
                {
                    json.StartArray("moves");
                    foreach (var move in c.Moves)
                    {
                        json.StartObject();
                        json.Number("id", move.Id);
                        json.Number("pp", move.Pp);
                        json.Number("maxPp", move.MaxPp);
                        json.EndObject();
                    }
                    json.EndArray();
                }
                json.EndObject();
            }
            json.EndArray();
            json.EndObject();
        }

        /// <summary>
        /// One event. A client that meets a tag it doesn't know stops rather than guessing — so
        /// every legal event has to be here, or every client will stop forever.
        /// </summary>
        private static void WriteEvent(JsonWriter json, BattleEvent e)
        {
            // Unlike the outer frames, each event object begins with seq and only then its tag.
            json.StartObject();
            json.Number("seq", e.Sequence);
            switch (e)
            {
                case TurnBegan t:
                    json.String("t", "turnBegan");
                    json.Number("turn", t.Turn);
                    break;

                case CreatureSwitched s:
                    json.String("t", "switched");
                    json.String("side", s.Side.ToString());
                    json.Number("slot", s.SlotIndex);
                    break;

                case MoveUsed m:
                    json.String("t", "moveUsed");
                    json.String("side", m.Side.ToString());
                    // Move and seal ids go out as the numeric Value of their wrapper, not as text.
                    json.Number("move", m.Move.Value);
                    break;

                case MoveMissed m:
                    json.String("t", "moveMissed");
                    json.String("side", m.Side.ToString());
                    json.Number("move", m.Move.Value);
                    break;

                case DamageDealt d:
                    json.String("t", "damage");
                    json.String("target", d.Target.ToString());
                    json.Number("amount", d.Amount);
                    json.String("eff", d.Effectiveness.ToString());
                    json.Bool("crit", d.Critical);
                    break;

                case HealingApplied h:
                    json.String("t", "heal");
                    json.String("target", h.Target.ToString());
                    json.Number("amount", h.Amount);
                    break;

                case StatusApplied s:
                    json.String("t", "status");
                    json.String("target", s.Target.ToString());
                    json.String("status", s.Status.ToString());
                    break;

                case StatusCleared s:
                    json.String("t", "statusCleared");
                    json.String("target", s.Target.ToString());
                    json.String("status", s.Status.ToString());
                    break;

                case StatStageChanged s:
                    json.String("t", "stage");
                    json.String("target", s.Target.ToString());
                    json.String("stat", s.Stat.ToString());
                    json.Number("delta", s.Delta);
                    break;

                case CreatureFainted f:
                    json.String("t", "fainted");
                    json.String("side", f.Side.ToString());
                    json.Number("slot", f.SlotIndex);
                    break;

                case TurnTimedOut t:
                    json.String("t", "timedOut");
                    json.String("side", t.Side.ToString());
                    json.Number("count", t.TimeoutCount);
                    break;

                case SealThrown s:
                    json.String("t", "sealThrown");
                    json.String("thrower", s.Thrower.ToString());
                    json.Number("seal", s.Seal.Value);
                    json.Number("shakes", s.Shakes);
                    json.Bool("caught", s.Caught);
                    break;

                case BattleEnded b:
                    json.String("t", "ended");
                    json.String("winner", b.Winner.ToString());
                    json.String("reason", b.Reason.ToString());
                    break;

                default:
                    // An unmapped event throws out of Write, so the whole events frame that
                    // contains it is never produced, not just that one event.
                    throw new System.ArgumentOutOfRangeException(nameof(e), e, "No wire form for this event.");
            }
            json.EndObject();
        }

        /// <summary>
        /// Nullable enum fields become JSON null when empty and the member's name otherwise, so the
        /// key is present either way.
        /// </summary>
        private static void WriteNullableEnum<T>(JsonWriter json, string name, T? value) where T : struct, System.Enum
        {
            if (value is null) json.Null(name);
            else json.String(name, value.Value.ToString());
        }
    }
}
