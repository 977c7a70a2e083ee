using System;
using System.Collections.Generic;
using System.Globalization;

namespace Galberio.Wire.Json
{
    public enum JsonKind { Null, Bool, Number, String, Array, Object }

    /// <summary>
    /// One JSON value, read-only. The field readers (Str, Int, ...) throw <see cref="JsonException"/>
    /// naming the field when it is missing or of the wrong kind; <see cref="Member"/> of an absent
    /// key reads as null.
    /// </summary>
    public sealed class JsonValue
    {
        private readonly string _text;
        private readonly double _number;
        private readonly bool _flag;
        private readonly IReadOnlyList<JsonValue> _items;
        private readonly IReadOnlyDictionary<string, JsonValue> _members;

        private JsonValue(JsonKind kind, string text = null, double number = 0, bool flag = false,
            IReadOnlyList<JsonValue> items = null, IReadOnlyDictionary<string, JsonValue> members = null)
        {
            Kind = kind;
            _text = text;
            _number = number;
            _flag = flag;
            _items = items;
            _members = members;
        }

        public static readonly JsonValue Null = new(JsonKind.Null);

        public static JsonValue Of(string text) => new(JsonKind.String, text: text);
        public static JsonValue Of(bool flag) => new(JsonKind.Bool, flag: flag);
        public static JsonValue Of(double number) => new(JsonKind.Number, number: number);
        public static JsonValue Of(List<JsonValue> items) => new(JsonKind.Array, items: items);
        public static JsonValue Of(Dictionary<string, JsonValue> members) => new(JsonKind.Object, members: members);

        public JsonKind Kind { get; }

        /// <exception cref="JsonException">The text is not one JSON value.</exception>
        public static JsonValue Parse(string text) => JsonParser.Parse(text);

        public static bool TryParse(string text, out JsonValue value, out string error)
        {
            try
            {
                value = Parse(text);
                error = null;
                return true;
            }
            catch (JsonException ex)
            {
                value = null;
                error = ex.Message;
                return false;
            }
        }

        /// <summary>The member with this name, when this is an object that has it.</summary>
        public bool TryGet(string name, out JsonValue value)
        {
            value = null;
            return _members is not null && _members.TryGetValue(name, out value);
        }

        /// <summary>The member with this name; <see cref="Null"/> when absent.</summary>
        /// <exception cref="JsonException">This is not an object.</exception>
        public JsonValue Member(string name)
        {
            if (Kind != JsonKind.Object) throw new JsonException($"expected an object holding \"{name}\", found {Describe()}");
            return _members.TryGetValue(name, out var value) ? value : Null;
        }

        /// <exception cref="JsonException">This is not an array.</exception>
        public IReadOnlyList<JsonValue> Items =>
            Kind == JsonKind.Array ? _items : throw new JsonException($"expected an array, found {Describe()}");

        public IReadOnlyList<JsonValue> ItemsOf(string name) => Field(name, JsonKind.Array)._items;

        public string Str(string name) => Field(name, JsonKind.String)._text;

        public int Int(string name) => (int)Whole(name, Field(name, JsonKind.Number)._number, int.MinValue, int.MaxValue);

        public long Long(string name) => Whole(name, Field(name, JsonKind.Number)._number, long.MinValue, long.MaxValue);

        public bool Flag(string name) => Field(name, JsonKind.Bool)._flag;

        public Guid Uuid(string name) =>
            Guid.TryParse(Str(name), out var id) ? id : throw new JsonException($"\"{name}\" is not a uuid");

        public T EnumOf<T>(string name) where T : struct, Enum
        {
            string text = Str(name);
            // Only a declared name is taken, as written: a number in a string is not a name.
            if (Enum.IsDefined(typeof(T), text)) return Enum.Parse<T>(text);
            throw new JsonException($"\"{name}\" has no {typeof(T).Name} called \"{text}\"");
        }

        public T? NullableEnumOf<T>(string name) where T : struct, Enum =>
            Member(name).Kind == JsonKind.Null ? null : EnumOf<T>(name);

        /// <exception cref="JsonException">This is not a string.</exception>
        public string AsString() =>
            Kind == JsonKind.String ? _text : throw new JsonException($"expected a string, found {Describe()}");

        /// <exception cref="JsonException">This is not a whole number that fits an int.</exception>
        public int AsInt()
        {
            if (Kind != JsonKind.Number) throw new JsonException($"expected a number, found {Describe()}");
            return (int)Whole("item", _number, int.MinValue, int.MaxValue);
        }

        private JsonValue Field(string name, JsonKind kind)
        {
            var value = Member(name);
            if (value.Kind == kind) return value;
            if (value.Kind == JsonKind.Null && !_members.ContainsKey(name)) throw new JsonException($"\"{name}\" is missing");
            throw new JsonException($"\"{name}\" should be {kind.ToString().ToLowerInvariant()}, is {value.Describe()}");
        }

        private static long Whole(string name, double number, long min, long max)
        {
            if (number != Math.Floor(number) || number < min || number > max)
                throw new JsonException($"\"{name}\" is not a whole number in range: {number.ToString(CultureInfo.InvariantCulture)}");
            return (long)number;
        }

        private string Describe() => Kind.ToString().ToLowerInvariant();
    }
}
