/*
 * Converts a TeamSheet to and from a JSON text frame tagged "team". Write streams the party
 * through JsonWriter in order, nesting each entry's species, move list, six stat points and
 * optional item. TryRead parses the text into a JsonValue tree, checks the tag and rebuilds the
 * entries in the same order. The key names used in both methods must stay in step for a written
 * frame to read back.
 */
using System.Collections.Generic;
using Galberio.Core.Contracts;
using Galberio.Core.Model;
using Galberio.Wire.Json;

namespace Galberio.Wire
{
    /// <summary>
    /// <c>{"t":"team","party":[{"species":13,"moves":[257,257,257,257],"points":
    /// {"hp":32,...},"item":null}]}</c>
    /// Party order is sent straight through.
    /// </summary>
    public static class TeamCodec
    {
        public const string Tag = "team";

        public static string Write(TeamSheet sheet)
        {
            var w = new JsonWriter();
            w.StartObject();
            w.String("t", Tag);
            w.StartArray("party");
            foreach (var s in sheet.Party)
            {
                w.StartObject();
                w.Number("species", s.Species.Value);
                w.StartArray("moves");
                foreach (MoveId m in s.Moves) w.Number(m.Value);
                w.EndArray();
                w.StartObject("points");
                w.Number("hp", s.Points.Hp);
                w.Number("atk", s.Points.Attack);
                w.Number("def", s.Points.Defense);
                w.Number("spa", s.Points.SpAttack);
                w.Number("spd", s.Points.SpDefense);
                w.Number("spe", s.Points.Speed);
                w.EndObject();
                // An absent item is written as an explicit JSON null, the case TryRead checks for
                // before reading a number.
                if (s.Item is { } item) w.Number("item", item.Value); else w.Null("item");
                w.EndObject();
            }
            w.EndArray();
            w.EndObject();
            return w.ToString();
        }

        public static bool TryRead(string frame, out TeamSheet? sheet, out string? error)
        {
            sheet = null;
            error = null;
            // A frame that fails to parse, or is not an object whose t is the string team, returns
            // false with error still null; only a team frame with a malformed body fills error.
            if (!JsonValue.TryParse(frame, out var root, out var parseError)) return false;
            if (root.Kind != JsonKind.Object || !root.TryGet("t", out var tag) || tag.Kind != JsonKind.String
                || tag.AsString() != Tag) return false;
            try
            {
                // Entries go into a local list and sheet is assigned only after every entry
                // succeeds, so any JsonException leaves sheet null.
                var party = new List<SheetEntry>();
                foreach (var e in root.ItemsOf("party"))
                {
                    var moves = new List<MoveId>();
                    foreach (var m in e.ItemsOf("moves")) moves.Add(new MoveId(m.AsInt()));
                    var points = e.Member("points");
                    var item = e.Member("item").Kind == JsonKind.Null ? (ItemId?)null : new ItemId(e.Int("item"));
                    party.Add(new SheetEntry(new SpeciesId(e.Int("species")), moves,
                        new StatBlock(points.Int("hp"), points.Int("atk"), points.Int("def"),
                            points.Int("spa"), points.Int("spd"), points.Int("spe")), item));
                }
                sheet = new TeamSheet(party);
                return true;
            }
            catch (JsonException e)
            {
                error = e.Message;
                return false;
            }
        }
    }
}
