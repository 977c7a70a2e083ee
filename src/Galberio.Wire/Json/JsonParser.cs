/*
 * Reads one JSON document by recursive descent, with every reader sharing a cursor passed by ref:
 * each reader starts on its first character and leaves the cursor just past what it consumed.
 * Parse reads one value and allows only whitespace after it. ReadValue picks a reader from the
 * first non-space character, and objects and arrays call back into it for each member or item.
 * Every refusal is a JsonException whose message carries the cursor position, and every number
 * comes back as a double.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Galberio.Wire.Json
{
    /// <summary>The recursive-descent reader behind <see cref="JsonValue.Parse"/>.</summary>
    internal static class JsonParser
    {
        public static JsonValue Parse(string text)
        {
            int at = 0;
            var value = ReadValue(text, ref at);
            SkipSpace(text, ref at);
            // Trailing content is an error, not ignored: in "1 2" the number leaves the cursor at
            // 1, the space moves it to 2, and since 2 is not 3 this throws.
            if (at != text.Length) throw new JsonException($"unexpected text after the value, at {at}");
            return value;
        }

        private static JsonValue ReadValue(string s, ref int at)
        {
            SkipSpace(s, ref at);
            if (at >= s.Length) throw new JsonException("the document ended early");
            // The real call stack bounds nesting depth: each '[' or '{' recurses through here, so
            // a long run like "[[[[..." is refused with a JsonException before the stack can
            // overflow.
            if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
                throw new JsonException($"the document nests too deeply, at {at}");

            // Any other character falls to ReadNumber, which doubles as the error path: for 'x' it
            // scans nothing, double.TryParse rejects the empty text, and the message reads "" is
            // not a number.
            return s[at] switch
            {
                '{' => ReadObject(s, ref at),
                '[' => ReadArray(s, ref at),
                '"' => JsonValue.Of(ReadString(s, ref at)),
                't' => ReadWord(s, ref at, "true", JsonValue.Of(true)),
                'f' => ReadWord(s, ref at, "false", JsonValue.Of(false)),
                'n' => ReadWord(s, ref at, "null", JsonValue.Null),
                _ => ReadNumber(s, ref at),
            };
        }

        private static JsonValue ReadObject(string s, ref int at)
        {
            var members = new Dictionary<string, JsonValue>();
            at++; // {
            SkipSpace(s, ref at);
            if (Peek(s, at) == '}')
            {
                at++;
                return JsonValue.Of(members);
            }

            for (;;)
            {
                SkipSpace(s, ref at);
                // After a comma, this check is what rejects a trailing comma: in {"a":1,} the next
                // character is '}', not a quote.
                if (Peek(s, at) != '"') throw new JsonException($"expected a member name at {at}");
                var name = ReadString(s, ref at);
                SkipSpace(s, ref at);
                Expect(s, ref at, ':');
                // Because this assigns through the indexer, a repeated member name keeps its last
                // value instead of failing.
                members[name] = ReadValue(s, ref at);
                SkipSpace(s, ref at);
                // The cursor moves past the separator before it is checked, hence at - 1 in the
                // message; at end of input Peek gives '\0' and this throws.
                char next = Peek(s, at); at++;
                if (next == '}') return JsonValue.Of(members);
                if (next != ',') throw new JsonException($"expected ',' or '}}' at {at - 1}");
            }
        }

        private static JsonValue ReadArray(string s, ref int at)
        {
            var items = new List<JsonValue>();
            at++; // [
            SkipSpace(s, ref at);
            if (Peek(s, at) == ']')
            {
                at++;
                return JsonValue.Of(items);
            }
            for (;;)
            {
                // A trailing comma such as [1,] reaches ReadValue on ']' and is refused through
                // ReadNumber's empty-number error.
                items.Add(ReadValue(s, ref at));
                SkipSpace(s, ref at);
                char next = Peek(s, at); at++;
                if (next == ']') return JsonValue.Of(items);
                if (next != ',') throw new JsonException($"expected ',' or ']' at {at - 1}");
            }
        }

        private static string ReadString(string s, ref int at)
        {
            at++; // opening quote
            var sb = new StringBuilder();
            while (true)
            {
                if (at >= s.Length) throw new JsonException("the string never closes");
                char c = s[at++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }

                if (at >= s.Length) throw new JsonException("the escape never finishes");
                char e = s[at++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (at + 4 > s.Length || !int.TryParse(s.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var code))
                            throw new JsonException($"bad \\u escape at {at}");
                        sb.Append((char)code);
                        at += 4;
                        break;
                    default: throw new JsonException($"unknown escape \\{e} at {at - 1}");
                }
            }
        }

        /// <summary>
        /// Collects a run of digits, signs, dots and exponent letters, then lets double.TryParse
        /// with the invariant culture judge it: -1.5e3 becomes -1500, while 1-2 is scanned as one
        /// token and refused.
        /// </summary>
        private static JsonValue ReadNumber(string s, ref int at)
        {
            int start = at;
            if (Peek(s, at) == '-') at++;
            while (at < s.Length && (char.IsDigit(s[at]) || s[at] is '.' or 'e' or 'E' or '+' or '-')) at++;
            string text = s.Substring(start, at - start);
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw new JsonException($"\"{text}\" is not a number, at {start}");
            return JsonValue.Of(number);
        }

        private static JsonValue ReadWord(string s, ref int at, string word, JsonValue value)
        {
            if (at + word.Length > s.Length || string.CompareOrdinal(s, at, word, 0, word.Length) != 0)
                throw new JsonException($"expected \"{word}\" at {at}");
            at += word.Length;
            return value;
        }

        private static void Expect(string s, ref int at, char c)
        {
            if (Peek(s, at) != c) throw new JsonException($"expected '{c}' at {at}");
            at++;
        }

        /// <summary>
        /// The '\0' sentinel spares callers a bounds check; none of the characters they expect is
        /// '\0', so at the end a match always fails.
        /// </summary>
        private static char Peek(string s, int at) => at < s.Length ? s[at] : '\0';

        private static void SkipSpace(string s, ref int at)
        {
            while (at < s.Length && s[at] is ' ' or '\t' or '\r' or '\n') at++;
        }
    }
}
