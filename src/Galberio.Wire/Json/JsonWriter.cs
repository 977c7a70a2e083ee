using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Galberio.Wire.Json
{
    /// <summary>
    /// Writes one JSON document front to back. Inside an object every value takes a name; inside
    /// an array the unnamed forms are used. Strings are escaped so any text reads back as it was.
    /// </summary>
    public sealed class JsonWriter
    {
        private readonly StringBuilder _out = new();
        // One entry per open object or array: true until its first value is written.
        private readonly Stack<bool> _first = new();

        public void StartObject() { Open(null); _out.Append('{'); _first.Push(true); }
        public void StartObject(string name) { Open(name); _out.Append('{'); _first.Push(true); }
        public void EndObject() { _first.Pop(); _out.Append('}'); }

        public void StartArray(string name) { Open(name); _out.Append('['); _first.Push(true); }
        public void EndArray() { _first.Pop(); _out.Append(']'); }

        public void String(string name, string value)
        {
            Open(name);
            if (value is null) _out.Append("null"); else Quote(value);
        }

        public void Number(string name, long value) { Open(name); _out.Append(value.ToString(CultureInfo.InvariantCulture)); }
        public void Number(long value) => Number(null, value);

        public void Bool(string name, bool value) { Open(name); _out.Append(value ? "true" : "false"); }

        public void Null(string name) { Open(name); _out.Append("null"); }

        public override string ToString() => _out.ToString();

        private void Open(string name)
        {
            if (_first.Count > 0)
            {
                if (!_first.Pop()) _out.Append(',');
                _first.Push(false);
            }
            if (name is null) return;
            Quote(name);
            _out.Append(':');
        }

        private void Quote(string text)
        {
            _out.Append('"');
            foreach (char c in text)
            {
                switch (c)
                {
                    case '"': _out.Append("\\\""); break;
                    case '\\': _out.Append("\\\\"); break;
                    case '\n': _out.Append("\\n"); break;
                    case '\r': _out.Append("\\r"); break;
                    case '\t': _out.Append("\\t"); break;
                    default:
                        if (c < ' ') _out.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else _out.Append(c);
                        break;
                }
            }
            _out.Append('"');
        }
    }
}
