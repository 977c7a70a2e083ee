/*
 * Encodes a client's battle commands as JSON objects tagged by a string "t" and decodes server
 * frames into ServerMessage values. Write switches on the command's runtime type. TryRead checks
 * the tag and then switches on its value, calling ReadSide for each team view and ReadEvent for
 * each entry of an event list. Events are stamped with the BattleId the caller passes in, not one
 * taken from the frame. A JsonException raised while reading a member is caught once in TryRead
 * and returned as false with its message.
 */
using System;
using System.Collections.Generic;
using Galberio.Core.Catch;
using Galberio.Core.Contracts;
using Galberio.Wire.Json;

namespace Galberio.Wire
{
    /// <summary>Everything the client says after the handshake — one command per frame.</summary>
    public static class ClientCodec
    {
        /// <summary>
        /// Every command carries its "turn". ChooseLead and SwitchTo both write "slot" and differ
        /// only by tag.
        /// </summary>
        public static string Write(BattleCommand command)
        {
            var json = new JsonWriter();
            json.StartObject();
            switch (command)
            {
                case ChooseLead lead:
                    json.String("t", "lead");
                    json.Number("turn", lead.Turn);
                    json.Number("slot", lead.SlotIndex);
                    break;
                case UseMove use:
                    json.String("t", "move");
                    json.Number("turn", use.Turn);
                    json.Number("index", use.MoveIndex);
                    break;
                case SwitchTo switched:
                    json.String("t", "switch");
                    json.Number("turn", switched.Turn);
                    json.Number("slot", switched.SlotIndex);
                    break;
                case Forfeit forfeit:
                    json.String("t", "forfeit");
                    json.Number("turn", forfeit.Turn);
                    break;
                default:
                    // Unlike the readers, this throws rather than returning false, so an unhandled
                    // BattleCommand subtype fails at the call site.
                    throw new ArgumentOutOfRangeException(nameof(command), command, "No wire form for this command.");
            }
            json.EndObject();
            return json.ToString();
        }

        // ---- server → client ----------------------------------------------------------------

        /// <param name="known">The battle the client believes it is in, to rebuild events with their principal.</param>
        public static bool TryRead(string frame, BattleId known, out ServerMessage message, out string error)
        {
            // Both outs are cleared first, so every false return leaves message null.
            message = null;
            error = null;
            if (!JsonValue.TryParse(frame, out JsonValue json, out string parseError))
            {
                error = "not JSON: " + parseError;
                return false;
            }
            // The || chain short-circuits, so TryGet only runs on objects and AsString only runs
            // once the tag is known to be a string.
            if (json.Kind != JsonKind.Object || !json.TryGet("t", out JsonValue tag) || tag.Kind != JsonKind.String)
            {
                error = "expected a tagged object";
                return false;
            }
            try
            {
                // An unrecognised tag returns false with a message and does not throw.
                switch (tag.AsString())
                {
                    case "queued":
                        message = new Queued(json.Int("position"));
                        return true;
                    case "matched":
                        // The battle id is built from a UUID member. "yours" and "theirs" are each
                        // decoded by ReadSide.
                        message = new Matched(
                            new BattleId(json.Uuid("battle")),
                            json.EnumOf<Side>("you"),
                            json.EnumOf<BattlePhase>("phase"),
                            json.Int("turn"),
                            json.Int("deadlineMs"),
                            ReadSide(json.Member("yours")),
                            ReadSide(json.Member("theirs")));
                        return true;
                    case "events":
                        // Events are decoded in array order. If ReadEvent throws on any one of
                        // them, the catch below fails the whole frame, so no partial Happened is
                        // produced.
                        var changes = new List<BattleEvent>();
                        foreach (JsonValue change in json.ItemsOf("events"))
                            changes.Add(ReadEvent(change, known));
                        message = new Happened(changes, json.EnumOf<BattlePhase>("phase"), json.Int("turn"), json.Int("deadlineMs"));
                        return true;
                    case "refused":
                        message = new Refused(json.EnumOf<RejectReason>("reason"));
                        return true;
                    case "welcome":
                        message = new Welcome(json.Str("handle"));
                        return true;
                    case "denied":
                        message = new Denied(json.EnumOf<DenyReason>("reason"));
                        return true;
                    default:
                        error = "unknown message \"" + tag.AsString() + "\"";
                        return false;
                }
            }
            catch (JsonException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Builds a team from the "team" array. When "moves" is anything other than an array, moves
        /// stays null instead of becoming an empty list, so the two cases stay distinct for the
        /// view.
        /// </summary>
        private static SideView ReadSide(JsonValue side)
        {
            var team = new List<BattleCreatureView>();
            foreach (JsonValue creature in side.ItemsOf("team"))
            {
                List<MoveView> moves = null;
                JsonValue list = creature.Member("moves");
                if (list.Kind == JsonKind.Array)
                {
                    moves = new List<MoveView>();
                    foreach (JsonValue move in list.Items)
                        moves.Add(new MoveView(move.Int("id"), move.Int("pp"), move.Int("maxPp")));
                }
                // The second type and the status are read as nullable, so a creature may lack
                // either. The other fields are required.
                team.Add(new BattleCreatureView(
                    creature.Str("name"),
                    creature.Int("species"),
                    creature.Int("level"),
                    creature.EnumOf<TypeId>("type1"),
                    creature.NullableEnumOf<TypeId>("type2"),
                    creature.Int("maxHp"),
                    creature.Int("hp"),
                    creature.NullableEnumOf<StatusId>("status"),
                    moves));
            }
            // "active" is read only after the whole team has been decoded.
            return new SideView(side.Int("active"), team);
        }

        /// <summary>
        /// "seq" is read before the tag, so an event without it fails on "seq" even if its tag is
        /// unknown. For example, {"t":"heal","seq":4,"target":…,"amount":20} gives
        /// HealingApplied(battle, 4, target, 20). An unknown tag throws JsonException, which
        /// TryRead turns into false.
        /// </summary>
        private static BattleEvent ReadEvent(JsonValue e, BattleId battle)
        {
            int seq = e.Int("seq");
            return e.Str("t") switch
            {
                "turnBegan"   => new TurnBegan(battle, seq, e.Int("turn")),
                "switched"    => new CreatureSwitched(battle, seq, e.EnumOf<Side>("side"), e.Int("slot")),
                "moveUsed"    => new MoveUsed(battle, seq, e.EnumOf<Side>("side"), new MoveId(e.Int("move"))),
                "moveMissed"  => new MoveMissed(battle, seq, e.EnumOf<Side>("side"), new MoveId(e.Int("move"))),
                "damage"      => new DamageDealt(battle, seq, e.EnumOf<Side>("target"), e.Int("amount"), e.EnumOf<Effectiveness>("eff"), e.Flag("crit")),
                "heal"        => new HealingApplied(battle, seq, e.EnumOf<Side>("target"), e.Int("amount")),
                "status"      => new StatusApplied(battle, seq, e.EnumOf<Side>("target"), e.EnumOf<StatusId>("status")),
                "statusCleared" => new StatusCleared(battle, seq, e.EnumOf<Side>("target"), e.EnumOf<StatusId>("status")),
                "stage"       => new StatStageChanged(battle, seq, e.EnumOf<Side>("target"), e.EnumOf<StatId>("stat"), e.Int("delta")),
                "fainted"     => new CreatureFainted(battle, seq, e.EnumOf<Side>("side"), e.Int("slot")),
                "timedOut"    => new TurnTimedOut(battle, seq, e.EnumOf<Side>("side"), e.Int("count")),
                "sealThrown"  => new SealThrown(battle, seq, e.EnumOf<Side>("thrower"), new SealId(e.Int("seal")), e.Int("shakes"), e.Flag("caught")),
                "ended"       => new BattleEnded(battle, seq, e.EnumOf<Side>("winner"), e.EnumOf<EndReason>("reason")),
                var other     => throw new JsonException("unknown event \"" + other + "\""),
            };
        }
    }
}
