/*
 * Turns account requests and replies into JSON text and reads them back. Each Write overload
 * builds one object with JsonWriter; only the session reply nests a second object, under
 * "account". Each TryRead method first calls TryObject to parse the body and require a top-level
 * object. It then reads named members, and any JsonException raised along the way becomes false
 * plus the exception message. ReadError takes the same first step, but it reduces every failure to
 * null.
 */
using Galberio.Wire.Json;

namespace Galberio.Wire
{
    /// <summary>The account endpoints: what a game asks of the server and what comes back.</summary>
    public static class AccountCodec
    {
        /// <summary>
        /// The keys written here ("email", "handle", "password") are the ones TryReadRegister reads
        /// back.
        /// </summary>
        public static string Write(RegisterRequest request)
        {
            var json = new JsonWriter();
            json.StartObject();
            json.String("email", request.Email);
            json.String("handle", request.Handle);
            json.String("password", request.Password);
            json.EndObject();
            return json.ToString();
        }

        public static string Write(LoginRequest request)
        {
            var json = new JsonWriter();
            json.StartObject();
            json.String("email", request.Email);
            json.String("password", request.Password);
            json.EndObject();
            return json.ToString();
        }

        /// <summary>
        /// The inner EndObject closes "account" and the outer one closes the root. Dropping or
        /// swapping either would leave the object unbalanced.
        /// </summary>
        public static string Write(SessionGranted granted)
        {
            var json = new JsonWriter();
            json.StartObject();
            json.String("token", granted.Token);
            // ExpiresAt goes out as a JSON number, and TryReadSession reads it back with Long.
            json.Number("expiresAt", granted.ExpiresAt);
            json.StartObject("account");
            json.String("id", granted.Account.Id);
            json.String("handle", granted.Account.Handle);
            json.EndObject();
            json.EndObject();
            return json.ToString();
        }

        public static string Write(AccountIdentity account)
        {
            var json = new JsonWriter();
            json.StartObject();
            json.String("id", account.Id);
            json.String("handle", account.Handle);
            json.EndObject();
            return json.ToString();
        }

        /// <summary>
        /// This gives a body such as {"error":"taken"}, which is the shape ReadError looks for.
        /// </summary>
        public static string WriteError(string code)
        {
            var json = new JsonWriter();
            json.StartObject();
            json.String("error", code);
            json.EndObject();
            return json.ToString();
        }

        // ---- read ---------------------------------------------------------------------------

        public static bool TryReadRegister(string body, out RegisterRequest request, out string error)
        {
            // The out value is cleared first, so it is null on every false return, including when
            // TryObject fails.
            request = null;
            if (!TryObject(body, out JsonValue root, out error))
                return false;
            try
            {
                request = new RegisterRequest(root.Str("email"), root.Str("handle"), root.Str("password"));
                return true;
            }
            catch (JsonException ex)
            {
                // The exception message becomes the caller's error text, and request stays null
                // because the constructor never completed.
                error = ex.Message;
                return false;
            }
        }

        public static bool TryReadLogin(string body, out LoginRequest request, out string error)
        {
            request = null;
            if (!TryObject(body, out JsonValue root, out error))
                return false;
            try
            {
                request = new LoginRequest(root.Str("email"), root.Str("password"));
                return true;
            }
            catch (JsonException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool TryReadSession(string body, out SessionGranted granted, out string error)
        {
            granted = null;
            if (!TryObject(body, out JsonValue root, out error))
                return false;
            try
            {
                // The nested account is read before the session is built. A JsonException from
                // reading it or its members fails the whole read through the catch below.
                JsonValue account = root.Member("account");
                // No SessionGranted is produced unless the token, the expiry and both identity
                // fields all read.
                granted = new SessionGranted(root.Str("token"), root.Long("expiresAt"), new AccountIdentity(account.Str("id"), account.Str("handle")));
                return true;
            }
            catch (JsonException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        public static bool TryReadIdentity(string body, out AccountIdentity account, out string error)
        {
            account = null;
            if (!TryObject(body, out JsonValue root, out error))
                return false;
            try
            {
                account = new AccountIdentity(root.Str("id"), root.Str("handle"));
                return true;
            }
            catch (JsonException ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>The <c>{"error": ...}</c> code from a failed call, or null if there is none.</summary>
        public static string ReadError(string body)
        {
            // Unlike the TryRead methods, this discards the parse message. A non-JSON body, a
            // non-object, a missing "error" key or a non-string value all give null.
            if (!TryObject(body, out JsonValue root, out _))
                return null;
            return root.TryGet("error", out JsonValue value) && value.Kind == JsonKind.String ? value.AsString() : null;
        }

        /// <summary>
        /// This is the shared first step for every read. The error is either "not JSON: " plus the
        /// parser's message, or "expected an object". A JSON array fails the second check even
        /// though it parsed.
        /// </summary>
        private static bool TryObject(string body, out JsonValue root, out string error)
        {
            // Error is set to null here so that the success path also assigns it.
            error = null;
            if (!JsonValue.TryParse(body, out root, out string parseError))
            {
                error = "not JSON: " + parseError;
                return false;
            }
            if (root.Kind != JsonKind.Object)
            {
                error = "expected an object";
                return false;
            }
            return true;
        }
    }
}
