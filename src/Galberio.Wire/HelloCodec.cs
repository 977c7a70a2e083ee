using Galberio.Wire.Json;

namespace Galberio.Wire
{
    /// <summary>The first frame a client sends — the token it logged in with — and how the server reads it.</summary>
    public static class HelloCodec
    {
        /// <summary>
        /// The tag value is shared by Write and TryRead, so the two sides cannot drift apart.
        /// </summary>
        public const string Tag = "hello";

        public static string Write(string token)
        {
            var json = new JsonWriter();
            json.StartObject();
            json.String("t", Tag);
            json.String("token", token);
            json.EndObject();
            return json.ToString();
        }

        /// <returns>True with the presented token, or false for anything that is not a hello.</returns>
        public static bool TryRead(string frame, out string token)
        {
            token = null;
            // Every failure here gives the same plain false with no reason, whether it is bad
            // JSON, a wrong tag or a missing token.
            if (!JsonValue.TryParse(frame, out JsonValue json, out _)
                || json.Kind != JsonKind.Object
                || !json.TryGet("t", out JsonValue tag) || tag.Kind != JsonKind.String || tag.AsString() != Tag
                || !json.TryGet("token", out JsonValue value) || value.Kind != JsonKind.String)
                return false;
            string presented = value.AsString();
            // An empty token string is turned away here, just like a missing one.
            if (presented.Length == 0)
                return false;
            token = presented;
            return true;
        }
    }
}
