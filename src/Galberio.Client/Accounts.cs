/*
 * Sends account, session and team requests over HTTP as coroutines and reports each outcome
 * through an Answer object that the caller passes in. Make builds every request from the
 * Where.Http base, with an optional JSON body, an optional bearer token and the shared timeout.
 * Each coroutine yields until the request ends and then hands it to Arrived, which sorts out
 * connection failures, refusals and other failures before any codec reads the body. The caller
 * must wait for the coroutine to end before reading the Answer.
 */
using System.Collections;
using Galberio.Wire;
using Galberio.Core.Model;
using UnityEngine.Networking;
using System.Text;

namespace Galberio.Client
{
    /// <summary>Holds the answer a coroutine computes; the coroutine fills it in, the caller reads it.</summary>
    public sealed class Answer<T>
    {
        /// <summary>
        /// Left at its default whenever a problem stops the coroutine early; LoadTeam is the one
        /// place where Value and Problem can both be set.
        /// </summary>
        public T Value;
        public string Problem;
        /// <summary>
        /// Set only by Arrived, on a connection error, so a screen can tell a missing server apart
        /// from a refusal.
        /// </summary>
        public bool Unreachable;
        /// <summary>
        /// Because LoadTeam can set Problem alongside a usable sheet, Ok being false does not
        /// always mean Value is empty.
        /// </summary>
        public bool Ok => Problem == null;
    }

    /// <summary>
    /// Account and team traffic. Every method is a coroutine, and none of them touches the UI.
    /// The screens call these and do the shell around them.
    /// </summary>
    public static class Accounts
    {
        /// <summary>
        /// UnityWebRequest.timeout counts seconds; Make applies this to every request.
        /// </summary>
        private const int Patience = 10; // seconds; a login that takes longer has got nowhere

        public static IEnumerator Register(string email, string handle, string password, Answer<SessionGranted> answer)
        {
            var body = AccountCodec.Write(new RegisterRequest(email, handle, password));
            // No token goes with this request; the reply is read by ReadSession, the same as for
            // LogIn.
            using var request = Make(path: "account", method: "POST", body: body, token: null);
            yield return request.SendWebRequest();
            ReadSession(request, answer);
        }

        public static IEnumerator LogIn(string email, string password, Answer<SessionGranted> answer)
        {
            var body = AccountCodec.Write(new LoginRequest(email, password));
            using var request = Make(path: "session", method: "POST", body: body, token: null);
            yield return request.SendWebRequest();
            ReadSession(request, answer);
        }

        /// <summary>Asks who this token belongs to, and stops when the server turns it away.</summary>
        public static IEnumerator WhoIsThis(string token, Answer<AccountIdentity> answer)
        {
            using var request = Make(path: "account", method: "GET", body: null, token: token);
            yield return request.SendWebRequest();
            if (!Arrived(request, answer)) { yield break; }
            if (!AccountCodec.TryReadIdentity(request.downloadHandler.text, out AccountIdentity who, out string why))
            {
                answer.Problem = $"Risposta illeggibile dal server ({why}).";
                yield break;
            }
            answer.Value = who;
        }

        public static IEnumerator LogOut(string token)
        {
            using var request = Make(path: "session", method: "DELETE", body: null, token: token);
            // The outcome is not read, so the caller learns nothing about whether the server
            // accepted the logout.
            yield return request.SendWebRequest();
        }

        /// <summary>
        /// Asks for the signed-in account's team. When the saved team no longer fits the rules,
        /// a problem is reported alongside the sheet.
        /// </summary>
        public static IEnumerator LoadTeam(string token, Answer<TeamSheet> answer)
        {
            using var request = Make(path: "team", method: "GET", body: null, token: token);
            yield return request.SendWebRequest();
            if (!Arrived(request, answer)) { yield break; }
            if (!TeamCodec.TryRead(request.downloadHandler.text, out TeamSheet sheet, out string why))
            {
                answer.Problem = $"Risposta illeggibile dal server ({why}).";
                yield break;
            }
            // This is read only after the body has parsed, so a non-empty header reports a problem
            // while the sheet is still delivered.
            string standing = request.GetResponseHeader("X-Galberio-Team-Problems");
            if (!string.IsNullOrEmpty(standing))
            {
                answer.Problem = $"La squadra salvata non e' piu' regolare: {standing}";
            }
            answer.Value = sheet;
        }

        public static IEnumerator SaveTeam(string token, TeamSheet sheet, Answer<bool> answer)
        {
            var body = TeamCodec.Write(sheet);
            using var request = Make(path: "team", method: "PUT", body: body, token: token);
            yield return request.SendWebRequest();
            // Value stays false whenever Arrived reports a problem.
            if (Arrived(request, answer)) { answer.Value = true; }
        }

        private static UnityWebRequest Make(string path, string method, string body, string token)
        {
            var request = new UnityWebRequest(Where.Http + path, method);
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
                request.uploadHandler.contentType = "application/json";
            }
            // A buffer is attached to every request, so Arrived can read the server's explanation
            // even on an error reply.
            request.downloadHandler = new DownloadHandlerBuffer();
            if (token != null) { request.SetRequestHeader("Authorization", $"Bearer {token}"); }
            request.timeout = Patience;
            return request;
        }

        private static void ReadSession(UnityWebRequest request, Answer<SessionGranted> answer)
        {
            if (!Arrived(request, answer)) { return; }
            if (!AccountCodec.TryReadSession(request.downloadHandler.text, out SessionGranted granted, out string why))
            {
                answer.Problem = $"Risposta illeggibile dal server ({why}).";
                return;
            }
            answer.Value = granted;
        }

        /// <summary>Whether anything answered at all, and if it did, whether it refused.</summary>
        private static bool Arrived<T>(UnityWebRequest request, Answer<T> answer)
        {
            if (request.result == UnityWebRequest.Result.ConnectionError)
            {
                answer.Unreachable = true;
                answer.Problem = $"Nessun server su {Where.Server}.";
                return false;
            }
            // This is checked before Success because Unity marks 4xx and 5xx replies as
            // ProtocolError; testing Success first would lose the server's reason and the status
            // code.
            if (request.responseCode >= 400)
            {
                string reply = request.downloadHandler == null ? string.Empty : request.downloadHandler.text;
                answer.Problem = Refusals.Explain(AccountCodec.ReadError(reply), (int)request.responseCode);
                return false;
            }
            // What gets here is any other failed result that carries no error status, such as a
            // reply that could not be processed.
            if (request.result != UnityWebRequest.Result.Success)
            {
                answer.Problem = "Il server ha risposto in un modo che non capisco.";
                return false;
            }
            return true;
        }
    }
}
