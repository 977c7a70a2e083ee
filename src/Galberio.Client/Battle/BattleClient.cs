using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Galberio.Core.Contracts;
using Galberio.Core.Moves;
using Galberio.Presentation;
using Galberio.Wire;

namespace Galberio.Client.Battle
{
    /// <summary>
    /// Client della partita: si collega al server con il token dell'accesso, aspetta l'abbinamento e
    /// racconta la battaglia. Nessuna logica di battaglia: riceve un Wire.ServerMessage, lo piega in un
    /// BattleView e lo racconta; le scelte del giocatore tornano al server come comandi.
    ///
    /// La rete gira in background e mette i messaggi in una coda; Update li porta sul main thread,
    /// che e' l'unico che tocca l'interfaccia.
    /// </summary>
    public sealed class BattleClient : MonoBehaviour
    {
        [SerializeField] private bool autoStart = true;
        [SerializeField] private BattleScreen screen;

        private static readonly IMoveLookup Book = new MoveBook();

        private readonly ConcurrentQueue<ServerMessage> _inbox = new();

        private ClientWebSocket _socket;
        private CancellationTokenSource _closing;

        private BattleNarrator _narrator;
        private bool _busy;
        /// <summary>
        /// Guards Done so Finished fires at most once per Begin; Begin resets it.
        /// </summary>
        private bool _over;

        /// <summary>
        /// Cresce a ogni Begin e a ogni Leave: le continuazioni di una partita lasciata vedono un numero
        /// diverso dal loro e non toccano piu' lo stato.
        /// </summary>
        private int _life;

        /// <summary>Battaglia e turno da riportare in ogni comando: il server rifiuta chi arriva in ritardo.</summary>
        private BattleId Battle => _narrator?.View.Battle ?? default;
        private int Turn => _narrator?.View.Turn ?? 0;
        private BattlePhase Phase => _narrator?.View.Phase ?? BattlePhase.TeamPreview;

        /// <summary>La partita e' finita o non e' potuta partire; scatta una volta sola.</summary>
        public event Action Finished;

        /// <summary>La partita e' stata abbinata e la schermata e' legata alla sua vista.</summary>
        public event Action Joined;

        private void OnEnable()
        {
            screen.MoveChosen += OnMove;
            screen.SlotChosen += OnSlot;
            screen.Forfeited += OnForfeit;
        }

        private void OnDisable()
        {
            screen.MoveChosen -= OnMove;
            screen.SlotChosen -= OnSlot;
            screen.Forfeited -= OnForfeit;
        }

        private void Start()
        {
            if (autoStart) Begin();
        }

        /// <summary>
        /// Entra nella partita: si collega al server e si presenta con il token dell'accesso. Con
        /// autoStart spento lo chiama chi ospita la battaglia.
        /// </summary>
        public async void Begin()
        {
            // Only one connection at a time: Begin is a no-op until Leave has disposed and cleared
            // the socket.
            if (_socket is not null) return;
            // Captured before any await; each check of life against _life below aborts if Leave or
            // a new Begin ran while awaiting.
            var life = ++_life;

            _over = false;
            _busy = false;
            _narrator = null;
            screen.Clear();

            // Prima la sessione di questa finestra, poi quella salvata: senza nessuna delle due non si entra.
            var token = Signed.Token ?? StoredSession.Token();
            if (token is null)
            {
                screen.Say("Non hai ancora un accesso.");
                // Done runs synchronously here, so Finished can fire before Begin returns.
                Done();
                return;
            }

            screen.Say("Connessione al server...");

            var closing = new CancellationTokenSource();
            var socket = new ClientWebSocket();

            // Stored before connecting so a Leave during ConnectAsync can cancel and dispose this
            // socket.
            _closing = closing;
            _socket = socket;

            try
            {
                await socket.ConnectAsync(new Uri(Where.Battle), closing.Token);
            }
            catch (Exception problem)
            {
                // A failure caused by Leave cancelling the connect is silent: no message and no
                // Finished.
                if (life != _life) return;

                screen.Say($"Nessun server su {Where.Server}.");
                Debug.LogWarning($"[battle-client] {problem.Message}\nAvvialo con:  dotnet run --project Galberio.Server");
                Done();
                return;
            }

            if (life != _life) return;

            // Il saluto porta solo il token: il nome lo conosce gia' il server.
            await Say(HelloCodec.Write(token));

            if (life != _life) return;

            screen.Say("In attesa di un avversario...");

            // Not awaited: reading runs in the background for the socket's lifetime, and its
            // messages reach the UI only through _inbox.
            _ = Receive(socket, closing.Token);
        }

        private void OnDestroy() => Leave();

        public void Leave()
        {
            // Una lettura rimasta appesa sulla socket di una partita chiusa non deve piu' scrivere nello stato.
            _life++;

            _closing?.Cancel();
            _socket?.Dispose();
            _socket = null;
            _closing = null;

            // Drops messages already queued from the old socket so the next match starts with an
            // empty inbox.
            _inbox.Clear();
        }

        // Una volta sola: chi ascolta chiude.
        private void Done()
        {
            if (_over) return;
            _over = true;
            Finished?.Invoke();
        }

        private async Task Receive(ClientWebSocket socket, CancellationToken closing)
        {
            // Frames larger than the buffer arrive in several reads; they accumulate in received
            // until EndOfMessage.
            var buffer = new byte[16 * 1024];
            var received = new System.IO.MemoryStream();

            while (socket.State == WebSocketState.Open && !closing.IsCancellationRequested)
            {
                WebSocketReceiveResult result;

                try { result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), closing); }
                catch (Exception) { break; }

                // A server Close, a cancellation or any receive error all end the loop the same
                // way.
                if (result.MessageType == WebSocketMessageType.Close) break;

                received.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;

                // Decoding waits for the whole message, so a multi-byte UTF-8 character split
                // across reads is not broken.
                var frame = Encoding.UTF8.GetString(received.ToArray());
                received.SetLength(0);

                // Battle is read from this background thread; before Matched it is the default id.
                if (ClientCodec.TryRead(frame, Battle, out var message, out var problem))
                    Post(socket, message);
                else
                    Debug.LogWarning($"[battle-client] frame illeggibile: {problem}");
            }

            // Cade una partita non ancora finita: chi ascolta lo sente e chiude. Non se e' gia' finita.
            if (!_over) Post(socket, new Refused(RejectReason.BattleOver));
        }

        // Solo la socket in corso scrive nella coda: una lettura di una partita lasciata non finisce in
        // quella nuova.
        private void Post(ClientWebSocket socket, ServerMessage message)
        {
            // Compares against the current socket: after Leave _socket is null, so nothing from
            // the old read gets in.
            if (ReferenceEquals(_socket, socket)) _inbox.Enqueue(message);
        }

        /// <summary>
        /// async void: send errors are caught and logged inside Say, so none escape to the caller.
        /// </summary>
        private async void Send(BattleCommand command) => await Say(ClientCodec.Write(command));

        private async Task Say(string frame)
        {
            // Commands sent before connecting or after a drop are silently discarded.
            if (_socket is null || _socket.State != WebSocketState.Open) return;

            try
            {
                await _socket.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(frame)),
                    WebSocketMessageType.Text, endOfMessage: true, _closing.Token);
            }
            catch (Exception problem)
            {
                Debug.LogWarning($"[battle-client] invio fallito: {problem.Message}");
            }
        }

        private void Update()
        {
            // Un messaggio per frame, e nessuno mentre si sta raccontando un turno.
            if (_busy || !_inbox.TryDequeue(out var message)) return;

            Handle(message);
        }

        private void Handle(ServerMessage message)
        {
            switch (message)
            {
                case Welcome w:
                    screen.Say($"Ciao, {w.Handle}. In attesa di un avversario...");
                    break;

                case Denied denied:
                    screen.Say(denied.Reason == DenyReason.BadTicket
                        ? "Il tuo accesso e' scaduto.\nEsci e accedi di nuovo."
                        : "Il server non ha accettato l'accesso.");
                    Done();
                    break;

                case Queued q:
                    screen.Say($"In attesa di un avversario... ({q.Position})");
                    break;

                case Matched match:
                    // Everything after this reads Battle, Turn and Phase from the narrator's view,
                    // so commands carry this match's id.
                    _narrator = new BattleNarrator(new BattleView(match), Book);
                    screen.Bind(_narrator.View, Book);
                    Joined?.Invoke();

                    // Subito la scelta di chi scende in campo per primo.
                    screen.AskSlot("Chi mandi per primo?", canGoBack: false);
                    break;

                // The reader posts the end of a battle when the socket closes; by the time it is read
                // here the battle may already be over, and its last line stays.
                case Refused { Reason: RejectReason.BattleOver } when _over:
                    break;

                case Refused refused:
                    // L'unica che non si ritenta e' fine partita; le altre vogliono una scelta da rifare,
                    // chiesta prima della spiegazione, che cosi' resta sullo schermo.
                    if (refused.Reason != RejectReason.BattleOver) AskWhatIsNeeded();
                    screen.Say(Explain(refused.Reason));
                    if (refused.Reason == RejectReason.BattleOver) Done();
                    break;

                case Happened happened:
                    // Turn events before Matched have no view to apply to and are dropped.
                    if (_narrator is not null) StartCoroutine(PlayThen(happened));
                    break;
            }
        }

        private System.Collections.IEnumerator PlayThen(Happened happened)
        {
            _busy = true;
            yield return screen.Play(_narrator.Narrate(happened));
            _busy = false;

            if (_narrator.View.IsOver) { screen.HideMenus(); Done(); yield break; }

            AskWhatIsNeeded();
        }

        // Riapre la scelta che serve nella fase corrente.
        private void AskWhatIsNeeded()
        {
            if (_narrator is null || _narrator.View.IsOver) return;

            switch (Phase)
            {
                // AskSlot is the same prompt Matched opens, so a rejected lead choice is asked
                // again.
                case BattlePhase.TeamPreview: screen.AskSlot("Chi mandi per primo?", canGoBack: false); break;
                // Sceglie solo chi ha perso la sua creatura; l'altro aspetta la notizia del cambio.
                case BattlePhase.ForcedSwitch when _narrator.View.Mine.Active.IsFainted: screen.AskSlot("Chi mandi al suo posto?", canGoBack: false); break;
                case BattlePhase.ForcedSwitch: screen.HideMenus(); break;
                case BattlePhase.AwaitingActions: screen.AskAction(); break;
            }
        }

        // Le mosse partono come indici: a quale mossa corrispondano lo sa il server.
        private void OnMove(int index) => Send(new UseMove(Battle, Turn, index));

        /// <summary>
        /// The slot means a lead in the TeamPreview phase and a switch in every other phase,
        /// including ForcedSwitch.
        /// </summary>
        private void OnSlot(int slot)
            => Send(Phase == BattlePhase.TeamPreview
                ? new ChooseLead(Battle, Turn, slot)
                : new SwitchTo(Battle, Turn, slot));

        private void OnForfeit() => Send(new Forfeit(Battle, Turn));

        private static string Explain(RejectReason reason) => reason switch
        {
            RejectReason.IllegalMove => "Quella mossa e' esaurita.",
            RejectReason.IllegalSlot => "Quella e' gia' in campo, o e' KO.",
            RejectReason.WrongPhase => "Non e' quello che serve adesso.",
            RejectReason.WrongTurn => "Quel turno e' gia' passato.",
            RejectReason.BattleOver => "La partita e' finita.",
            _ => reason.ToString(),
        };
    }

    internal sealed class MoveBook : IMoveLookup
    {
        public Move Get(MoveId id) => MoveSet.Get(id);
    }
}
