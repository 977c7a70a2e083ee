using System;

namespace Galberio.Wire.Json
{
    /// <summary>The reader's one way to refuse a document: a message, somewhere.</summary>
    public sealed class JsonException : Exception
    {
        /// <summary>
        /// Carries only a message; any position is part of its text.
        /// </summary>
        public JsonException(string message) : base(message) { }
    }
}
