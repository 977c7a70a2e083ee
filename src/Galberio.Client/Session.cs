using System;
using System.IO;
using UnityEngine;
using Galberio.Wire.Json;
using Galberio.Wire;

namespace Galberio.Client
{
    /// <summary>
    /// Who is signed in during this run of the game. The token and the handle stay in this object
    /// and go with every request that needs them. A copy is kept on disk so that a later run can
    /// resume the session.
    /// </summary>
    public static class Signed
    {
        public static string Token { get; private set; }
        public static string Handle { get; private set; }
        /// <summary>
        /// Signed in means only that a token is held; whether the server still accepts it is not
        /// checked here.
        /// </summary>
        public static bool In => Token != null;

        public static void Begin(SessionGranted granted)
        {
            Token = granted.Token;
            Handle = granted.Account.Handle;
            // Written to disk at once so that a later run can resume; a failed write only logs,
            // and the session still holds for this run.
            StoredSession.Keep(granted);
        }

        /// <summary>Picks up a session the game saved itself a previous run, without touching the server.</summary>
        public static void Resume(string token, string handle)
        {
            // Nothing is written back, because the file these values came from is already there.
            Token = token;
            Handle = handle;
        }

        public static void End()
        {
            Token = null;
            Handle = null;
            // Cleared in memory first, so the player counts as signed out even when the file
            // cannot be deleted.
            StoredSession.Forget();
        }
    }

    /// <summary>
    /// The bearer token, its expiry and the handle that a previous run remembered. The password
    /// never reaches the disk.
    /// </summary>
    public static class StoredSession
    {
        private const string FileName = "session.json";

        private static string Path => System.IO.Path.Combine(Application.persistentDataPath, FileName);

        public static string Token() => Field("token");

        public static string Handle() => Field("handle");

        public static void Keep(SessionGranted granted)
        {
            try
            {
                var writer = new JsonWriter();
                writer.StartObject();
                writer.String("token", granted.Token);
                // Stored with the rest but never read back by Field in this class.
                writer.Number("expiresAt", granted.ExpiresAt);
                writer.String("handle", granted.Account.Handle);
                writer.EndObject();
                // Overwrites any earlier session, so only one account is remembered at a time.
                File.WriteAllText(Path, writer.ToString());
            }
            catch (Exception fault)
            {
                Debug.LogWarning($"[session] non ricordato: {fault.Message}");
            }
        }

        public static void Forget()
        {
            try
            {
                if (File.Exists(Path)) { File.Delete(Path); }
            }
            catch (Exception fault)
            {
                Debug.LogWarning($"[session] non dimenticato: {fault.Message}");
            }
        }

        private static string Field(string name)
        {
            try
            {
                if (!File.Exists(Path)) { return null; }
                var parsed = JsonValue.Parse(File.ReadAllText(Path));
                // A missing field or a value that is not a string counts as no session rather than
                // an error.
                if (!parsed.TryGet(name, out JsonValue value) || value.Kind != JsonKind.String) { return null; }
                string text = value.AsString();
                // An empty string is treated as absent, so callers only ever see null or a real
                // value.
                return text.Length > 0 ? text : null;
            }
            catch (Exception fault)
            {
                Debug.LogWarning($"[session] {fault.Message}");
                return null;
            }
        }
    }
}
