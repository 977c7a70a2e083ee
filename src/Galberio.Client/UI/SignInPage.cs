using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Galberio.Wire;

namespace Galberio.Client.UI
{
    /// <summary>
    /// Login &amp; registrazione. La prima volta il giocatore crea l'account, poi scrive email e
    /// password: niente piu' un nome da inventare a ogni sessione.
    ///
    ///  * l'email e' l'IDENTITA', il nome (handle) e' come ti vedono gli altri.
    ///
    /// Se c'e' gia' un accesso salvato (StoredSession) si verifica e si prosegue SENZA riscrivere le credenziali.
    /// </summary>
    public sealed class SignInPage : Page
    {
        /// <summary>
        /// Registration rules only: sign-in checks just that the email has one '@' with text on
        /// both sides and that the password is non-empty.
        /// </summary>
        private const int HandleMin = 3;
        private const int HandleMax = 16;
        private const int PasswordMin = 10;

        [SerializeField] private TMP_InputField email;
        [SerializeField] private TMP_InputField password;
        [SerializeField] private TMP_InputField handle;
        [SerializeField] private GameObject handleRow;
        [SerializeField] private Button submit;
        [SerializeField] private TextMeshProUGUI submitLabel;
        [SerializeField] private Button swap;
        [SerializeField] private TextMeshProUGUI swapLabel;
        [SerializeField] private TextMeshProUGUI message;

        [SerializeField] private Page next;

        /// <summary>
        /// Il piede della pagina (il suo messaggio di stato): in registrazione c'e' una casella in piu',
        /// e il piede si sposta all'altezza giusta per ciascuno dei due casi.
        /// </summary>
        [SerializeField] private RectTransform below;
        /// <summary>
        /// Y of the footer's anchoredPosition while registering, when the handle row is shown;
        /// Dress picks between this and belowWithoutName.
        /// </summary>
        [SerializeField] private float belowWithName;
        [SerializeField] private float belowWithoutName;

        /// <summary>
        /// Starts false, so the page opens in sign-in mode; only Swap flips it.
        /// </summary>
        private bool _registering;
        /// <summary>
        /// Set by Busy around every server call; Send and Swap return early while it is true, so a
        /// second submit or a mode switch cannot start mid-request.
        /// </summary>
        private bool _busy;

        public override string Title => "Accesso";
        public override bool CanGoBack => false;

        private void Awake()
        {
            submit.onClick.AddListener(Send);
            swap.onClick.AddListener(Swap);

            // Premendo Invio nei campi si invia il modulo.
            password.onSubmit.AddListener(_ => Send());
            handle.onSubmit.AddListener(_ => Send());
        }

        public override void OnShown()
        {
            Dress();

            // E' gia' entrato prima: non gli si chiedono le credenziali, si verificano e via.
            var token = StoredSession.Token();
            // With a stored token the form is never validated or sent here; Resume either moves on
            // to the next page or forgets the token and leaves the form for a normal sign-in.
            if (token is not null)
            {
                StartCoroutine(Resume(token));
                return;
            }

            Say(string.Empty);
        }

        public override void OnAccept() => Send();

        private void Swap()
        {
            if (_busy) return;

            _registering = !_registering;
            Say(string.Empty);
            Dress();
        }

        private void Send()
        {
            if (_busy) return;

            var address = email.text.Trim();
            var name = handle.text.Trim();
            var secret = password.text;

            // Validation runs before Busy is set, so an invalid form never disables the controls
            // or starts a request.
            var problem = Wrong(address, name, secret);
            if (problem is not null) { Say(problem); return; }

            // One Answer per attempt, filled in by the Accounts coroutine and read only after it
            // has finished.
            var answer = new Answer<SessionGranted>();

            StartCoroutine(_registering
                ? Attempt(Accounts.Register(address, name, secret, answer), answer)
                : Attempt(Accounts.LogIn(address, secret, answer), answer));
        }

        private IEnumerator Attempt(IEnumerator call, Answer<SessionGranted> answer)
        {
            Busy(true);
            Say(_registering ? "Creo l'account..." : "Accedo...");

            // Waits for the request to complete before re-enabling the controls, whatever its
            // outcome.
            yield return StartCoroutine(call);

            Busy(false);

            // On failure the fields keep their contents so the player can correct them and
            // resubmit.
            if (!answer.Ok) { Say(answer.Problem); yield break; }

            // Le caselle si svuotano: la password non resta scritta nella pagina.
            Clear();

            // Session is recorded before the page changes, so the next page can already read
            // Signed.
            Signed.Begin(answer.Value);
            Device.Root(next);
        }

        private IEnumerator Resume(string token)
        {
            Busy(true);
            Say("Controllo l'accesso...");

            var answer = new Answer<AccountIdentity>();
            yield return StartCoroutine(Accounts.WhoIsThis(token, answer));

            Busy(false);

            if (answer.Ok)
            {
                // Il nome lo dice il server, insieme alla conferma del token.
                Signed.Resume(token, answer.Value.Handle);
                Device.Root(next);
                yield break;
            }

            // Unreachable server keeps the stored token: it was not rejected, so a retry can still
            // resume with it.
            if (answer.Unreachable) { Say($"{answer.Problem}\nAvvialo e riprova."); yield break; }

            // Respinto dal server: il token e' scaduto o sparito, vale come non ci fosse mai stato.
            StoredSession.Forget();
            Say(answer.Problem);
        }

        private string Wrong(string typedEmail, string typedHandle, string typedPassword)
        {
            if (typedEmail.Length == 0) return "Scrivi la tua email.";

            var at = typedEmail.IndexOf('@');
            // Rejects an '@' at the start, at the end, or appearing twice; e.g. "a@b" passes,
            // "@b", "a@" and "a@b@c" fail.
            if (at <= 0 || at == typedEmail.Length - 1 || typedEmail.IndexOf('@', at + 1) >= 0)
                return "Un indirizzo email e' qualcosa, una chiocciola, e qualcos'altro.";

            if (typedPassword.Length == 0) return "Scrivi la password.";
            // Returning here means a sign-in never applies the length or handle rules, so accounts
            // created under different limits can still log in.
            if (!_registering) return null;

            if (typedPassword.Length < PasswordMin)
                return $"La password deve avere almeno {PasswordMin} caratteri.";

            // Length is counted on the trimmed handle; "ab" fails, "abc" and a 16-character handle
            // pass.
            if (typedHandle.Length is < HandleMin or > HandleMax)
                return $"Il nome va da {HandleMin} a {HandleMax} caratteri.";

            // Only ASCII letters, digits and underscore; accented letters and spaces are rejected.
            foreach (var c in typedHandle)
                if (!(c is >= 'a' and <= 'z' || c is >= 'A' and <= 'Z' || c is >= '0' and <= '9' || c == '_'))
                    return "Il nome puo' avere solo lettere, cifre e trattini bassi.";

            return null;
        }

        private void Dress()
        {
            handleRow.SetActive(_registering);

            // E' l'unico cambiamento di layout della pagina, ma cambia quanto e' alta la colonna delle
            // caselle: senza spostare il piede uscirebbe dal bordo del riquadro.
            below.anchoredPosition = new Vector2(below.anchoredPosition.x, _registering ? belowWithName : belowWithoutName);

            submitLabel.text = _registering ? "Crea l'account" : "Entra";
            swapLabel.text = _registering ? "hai gia' un account? accedi" : "non hai un account? registrati";
        }

        private void Busy(bool busy)
        {
            _busy = busy;

            submit.interactable = !busy;
            swap.interactable = !busy;
            email.interactable = !busy;
            password.interactable = !busy;
            handle.interactable = !busy;
        }

        private void Clear()
        {
            email.text = string.Empty;
            password.text = string.Empty;
            handle.text = string.Empty;
        }

        private void Say(string what) => message.text = what;
    }
}
