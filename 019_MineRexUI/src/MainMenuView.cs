/*
 * Drives the main menu's host and join flow on top of the network service that the service locator
 * provides. Host, Join, JoinPublic, ReturnToLast and the reconnect loop all end in HostVia or
 * JoinVia. These save the name, lock the inputs, start the network and set a pending flag plus a
 * connect watch. OnNetworkStateChanged then settles the pending attempt: a running server loads
 * the game scene, a connected client is remembered as the last session, and a drop back to Offline
 * reports failure. Update enforces the configured timeout and drives the rejoin plan that Start
 * arms when the host dropped this client.
 */
using MineRex.Core;
using MineRex.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>Visningen i hovedmenyen: navn, host/join og statuslinje.</summary>
    public sealed class MainMenuView : MonoBehaviour
    {
        /// <summary>
        /// Inspector-assigned. Start, OnDestroy and SetButtonsInteractable use the two fields and
        /// two buttons directly, so these must be wired in the scene.
        /// </summary>
        [SerializeField] private TMP_InputField _nameInput;
        [SerializeField] private TMP_InputField _addressInput;
        [SerializeField] private Button _hostButton;
        [SerializeField] private Button _joinButton;
        [SerializeField] private TMP_Text _statusText;
        [SerializeField] private NetworkConfig _config;

        /// <summary>Klientens seneste statuslinje.</summary>
        public string Status { get; private set; } = string.Empty;

        /// <summary>
        /// Stays null when no network service is registered. Every method that starts or polls
        /// networking checks it before doing anything.
        /// </summary>
        private INetworkService _network;
        /// <summary>
        /// Set only after a start call succeeds, and cleared when OnNetworkStateChanged or the
        /// timeout in Update settles the attempt. While either flag is set, IsBusy is true and
        /// UpdateReconnect waits.
        /// </summary>
        private bool _hostPending;
        private bool _joinPending;
        /// <summary>
        /// Timed with realtimeSinceStartup, which keeps advancing even when timeScale is zero.
        /// </summary>
        private readonly ConnectWatch _watch = new ConnectWatch();
        /// <summary>
        /// Runs automatic rejoins after the host dropped this client. UpdateReconnect polls it
        /// every frame, and a manual Host or Join stops it.
        /// </summary>
        private readonly ReconnectPlan _reconnect = new ReconnectPlan(4, 3f);
        /// <summary>
        /// Route of the current attempt. Null selects the service's parameterless start overload
        /// and is stored as default(NetworkRoute) in the last session.
        /// </summary>
        private NetworkRoute? _route;
        /// <summary>
        /// Kept for the failure messages and stored in the last session once the client connects.
        /// </summary>
        private string _joinAddress;
        private MainMenuDecor _decor;

        /// <summary>
        /// Each text is looked up through Loc.T on every read rather than cached.
        /// </summary>
        private static string NoNetworkText => Loc.T("menu.no_network");
        private static string HostingText => Loc.T("menu.hosting");
        private static string HostFailedText => Loc.T("menu.host_failed");
        private static string ConnectingText => Loc.T("menu.connecting");
        private static string ConnectedText => Loc.T("menu.connected");
        private static string ConnectFailedText => Loc.T("menu.connect_failed");
        private static string HostLeftText => Loc.T("menu.host_left");
        private static string SteamUnavailableText => Loc.T("menu.steam_unavailable");
        private static string SteamConnectFailedText => Loc.T("menu.steam_connect_failed");
        private static string TimeoutText => Loc.T("menu.timeout");
        private static string HostTimeoutText => Loc.T("menu.host_timeout");

        /// <summary>Spillerens navn slik feltet viser det nå.</summary>
        public string PlayerName
        {
            // Null-safe: reads give an empty string and writes are dropped while the field is
            // unassigned.
            get => _nameInput != null ? _nameInput.text : string.Empty;
            set { if (_nameInput != null) _nameInput.text = value; }
        }

        /// <summary>Teksten i adressefeltet.</summary>
        public string Address
        {
            get => _addressInput != null ? _addressInput.text : string.Empty;
            set { if (_addressInput != null) _addressInput.text = value; }
        }

        /// <summary>Om spilleren kan gå rett tilbake til forrige økt.</summary>
        public bool CanReturnToLast =>
            !IsBusy && !_reconnect.IsRunning && LastSessionStore.Current.CanReturn(System.DateTime.UtcNow, LastSessionStore.MaxAge);

        /// <summary>Om menyen akkurat nå forsøker en automatisk gjenoppkobling.</summary>
        public bool IsReconnecting => _reconnect.IsRunning;

        /// <summary>Etiketten som forteller hva knappen kommer til å gjøre.</summary>
        public string ReturnLabel
        {
            get
            {
                // The Host role gets a fixed label. Any other role gets the client label with the
                // stored address filled in.
                var last = LastSessionStore.Current;
                return last.Role == LastSessionRole.Host
                    ? Loc.T("menu.return_host")
                    : Loc.T("menu.return_client", last.Address);
            }
        }

        /// <summary>Starter eller kobler til igjen i samme rolle som forrige gang.</summary>
        public bool ReturnToLast()
        {
            // Refuses while busy, while a rejoin is running, or when the last session is older
            // than LastSessionStore.MaxAge.
            if (!CanReturnToLast)
            {
                return false;
            }
            var last = LastSessionStore.Current;
            if (last.Role == LastSessionRole.Host)
            {
                return HostVia(last.Route);
            }
            // The field mirrors the address being rejoined, so the user sees where the menu is
            // connecting.
            _addressInput.text = last.Address;
            return JoinVia(last.Address, last.Route);
        }

        /// <summary>Om menyen har ventende tilkoblinger eller allerede er i nettverksmodus.</summary>
        public bool IsBusy => _hostPending || _joinPending || (_network != null && _network.Mode != NetworkMode.Offline);

        /// <summary>Scenen som lastes etter at verten klarer å starte spillet.</summary>
        public string GameScene => "WorldNew";

        /// <summary>
        /// Widgets are filled and hooked up before the service lookup, so the menu still renders
        /// without a network service; in that case all inputs stay locked.
        /// </summary>
        private void Start()
        {
            _nameInput.text = PlayerNameStore.LoadOrPlatform();
            _nameInput.characterLimit = 20;
            _addressInput.text = _config != null ? _config.DefaultAddress : string.Empty;

            _hostButton.onClick.AddListener(Host);
            _joinButton.onClick.AddListener(Join);

            _decor = new MainMenuDecor(this);
            _decor.Apply();

            gameObject.AddComponent<MainMenuScreen>();

            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            if (!ServiceLocator.TryGet(out _network))
            {
                SetStatus(NoNetworkText);
                SetButtonsInteractable(false);
                return;
            }

            // Subscribes before any start call, so later transitions reach OnNetworkStateChanged.
            // OnDestroy removes this handler.
            _network.StateChanged += OnNetworkStateChanged;
            // The disconnect reason is read once and then cleared, so a later return to the menu
            // does not repeat the host-left message or start another rejoin.
            bool droppedByHost = _network.LastDisconnectReason == NetworkDisconnectReason.HostLeft;
            SetStatus(droppedByHost ? HostLeftText : string.Empty);
            _network.ClearDisconnectReason();
            // Auto-rejoin arms only when the host dropped this client and the stored client
            // session is still recent enough to return to.
            if (droppedByHost && LastSessionStore.Current.Role == LastSessionRole.Client &&
                LastSessionStore.Current.CanReturn(System.DateTime.UtcNow, LastSessionStore.MaxAge))
            {
                _reconnect.Start(Time.realtimeSinceStartup);
                SetStatus(HostLeftText + " " + Loc.T("menu.reconnect_soon"));
            }
            // Inputs stay locked if the service is not Offline when the menu opens.
            SetButtonsInteractable(_network.Mode == NetworkMode.Offline);
        }

        private void OnDestroy()
        {
            _hostButton.onClick.RemoveListener(Host);
            _joinButton.onClick.RemoveListener(Join);
            _decor?.Dispose();
            if (_network != null)
            {
                _network.StateChanged -= OnNetworkStateChanged;
            }
        }

        /// <summary>Starter en egen tjener og går til verden.</summary>
        public void Host()
        {
            // A manual host cancels any running rejoin.
            _reconnect.Stop();
            HostVia(null);
        }

        /// <summary>Starter en tjener, eventuelt over en bestemt transportvei.</summary>
        public bool HostVia(NetworkRoute? route)
        {
            // Starts only from Offline, so a call while hosting or connected returns false.
            if (_network == null || _network.Mode != NetworkMode.Offline)
            {
                return false;
            }
            // The value PlayerNameStore.Save returns is written back, so the field shows the
            // stored form of the name.
            _nameInput.text = PlayerNameStore.Save(_nameInput.text);
            SetButtonsInteractable(false);
            _route = route;
            // A null route uses the service's default StartHost overload.
            bool started = route.HasValue ? _network.StartHost(route.Value) : _network.StartHost();
            if (!started)
            {
                // On the Steam route, the failure is blamed on Steam when the platform service is
                // missing or offline. Otherwise the generic host failure is shown.
                SetStatus(route == NetworkRoute.Steam && !IsSteamOnline() ? SteamUnavailableText : HostFailedText);
                SetButtonsInteractable(true);
                return false;
            }
            // The flag and the watch are set only after a successful start, so a failed start
            // leaves nothing pending.
            _hostPending = true;
            _watch.Start(Time.realtimeSinceStartup);
            SetStatus(HostingText);
            // Checked right away, so a server that is already running when StartHost returns moves
            // on without waiting for StateChanged.
            OnNetworkStateChanged();
            return true;
        }

        /// <summary>Kobler til adressen i tekstfeltet og venter på godkjenning.</summary>
        public void Join()
        {
            if (_network == null || _network.Mode != NetworkMode.Offline)
            {
                return;
            }
            _reconnect.Stop();
            string address = string.IsNullOrWhiteSpace(_addressInput.text) && _config != null
                ? _config.DefaultAddress
                : _addressInput.text.Trim();
            _addressInput.text = address;
            JoinVia(address, null);
        }

        /// <summary>Kobler til den ferdigkonfigurerte offentlige serveren.</summary>
        public bool JoinPublic()
        {
            if (_config == null)
            {
                return false;
            }
            _addressInput.text = _config.PublicServerAddress;
            return JoinVia(_config.PublicServerAddress, null);
        }

        /// <summary>Kobler til en gitt adresse, eventuelt over en bestemt transportvei.</summary>
        public bool JoinVia(string address, NetworkRoute? route)
        {
            if (_network == null || _network.Mode != NetworkMode.Offline)
            {
                return false;
            }
            _nameInput.text = PlayerNameStore.Save(_nameInput.text);
            _joinAddress = address;
            SetButtonsInteractable(false);
            _route = route;
            bool started = route.HasValue ? _network.StartClient(_joinAddress, route.Value) : _network.StartClient(_joinAddress);
            if (!started)
            {
                // Steam failures are split on whether the platform is online. Other routes put the
                // address into ConnectFailedText's {0}.
                SetStatus(route == NetworkRoute.Steam
                    ? (IsSteamOnline() ? SteamConnectFailedText : SteamUnavailableText)
                    : string.Format(ConnectFailedText, _joinAddress));
                SetButtonsInteractable(true);
                return false;
            }
            _joinPending = true;
            _watch.Start(Time.realtimeSinceStartup);
            SetStatus(string.Format(ConnectingText, _joinAddress));
            return true;
        }

        /// <summary>
        /// Outcomes are tested in order: host up, then client connected, then fallback to Offline.
        /// The first two return at once, so one state change settles at most one outcome.
        /// </summary>
        private void OnNetworkStateChanged()
        {
            if (_hostPending && _network.IsServer)
            {
                _hostPending = false;
                _watch.Stop();
                // A null route is stored as default(NetworkRoute), and the host keeps no address.
                LastSessionStore.Remember(LastSessionRole.Host, _route.GetValueOrDefault(), string.Empty);
                _network.LoadGlobalScene(GameScene);
                return;
            }
            if (_joinPending && _network.IsClientConnected)
            {
                _joinPending = false;
                _watch.Stop();
                // A successful connect also ends the rejoin plan, so UpdateReconnect stops trying.
                _reconnect.Stop();
                LastSessionStore.Remember(LastSessionRole.Client, _route.GetValueOrDefault(), _joinAddress);
                SetStatus(ConnectedText);
                return;
            }
            // Havner nettverket tilbake i Offline mens noe venter, må ventemodusen
            // slippes — ellers henger menyen evig på "Kobler til ...".
            if ((_hostPending || _joinPending) && _network.Mode == NetworkMode.Offline)
            {
                // _hostPending is still set at this point and picks the message; both flags are
                // cleared only afterwards.
                SetStatus(_hostPending ? HostFailedText : (_route == NetworkRoute.Steam ? SteamConnectFailedText : string.Format(ConnectFailedText, _joinAddress)));
                _hostPending = false;
                _joinPending = false;
                _watch.Stop();
                SetButtonsInteractable(true);
            }
        }

        /// <summary>Avbryter hvis forbindelsen henger altfor lenge.</summary>
        private void Update()
        {
            // Rejoin runs first each frame. It idles while an attempt is pending, so the timeout
            // below governs each single rejoin attempt.
            UpdateReconnect();
            // Falls back to 0 when no config is assigned.
            float timeout = _config != null ? _config.ConnectTimeout : 0f;
            if (_network == null || !(_hostPending || _joinPending) || !_watch.HasExpired(Time.realtimeSinceStartup, timeout))
            {
                return;
            }
            // Captured before the flags are cleared, so the host or client timeout text can still
            // be chosen.
            bool wasHosting = _hostPending;
            _hostPending = false;
            _joinPending = false;
            _watch.Stop();
            // Shuts the service down to abandon the stuck attempt before the inputs are unlocked.
            _network.Stop();
            // The timeout is rounded to whole seconds for the message, e.g. 7.6 gives 8.
            SetStatus(string.Format(wasHosting ? HostTimeoutText : TimeoutText, Mathf.RoundToInt(timeout)));
            SetButtonsInteractable(true);
        }

        /// <summary>Prøver å koble til verten igjen etter at forrige tilkobling falt bort.</summary>
        private void UpdateReconnect()
        {
            // Waits while an attempt is pending or the service is not Offline, so each attempt
            // finishes or times out before the next one begins.
            if (!_reconnect.IsRunning || _network == null || _hostPending || _joinPending ||
                _network.Mode != NetworkMode.Offline)
            {
                return;
            }
            float now = Time.realtimeSinceStartup;
            // Giving up is checked before a new attempt is allowed.
            if (_reconnect.ShouldGiveUp(now))
            {
                _reconnect.Stop();
                SetStatus(HostLeftText + " " + Loc.T("menu.reconnect_failed"));
                return;
            }
            // TryNextAttempt sets the pace. A failed JoinVia only unlocks the inputs and leaves
            // the plan running for the next try.
            if (_reconnect.TryNextAttempt(now))
            {
                var last = LastSessionStore.Current;
                SetStatus(Loc.T("menu.reconnecting", _reconnect.Attempt, _reconnect.MaxAttempts));
                _addressInput.text = last.Address;
                JoinVia(last.Address, last.Route);
            }
        }

        /// <summary>Om Steam-plattformen finnes og er innlogget.</summary>
        private static bool IsSteamOnline() =>
            ServiceLocator.TryGet<IPlatformService>(out var platform) && platform.IsOnline;

        /// <summary>Sperrer knapper og tekstfelt mens en tilkobling venter.</summary>
        private void SetButtonsInteractable(bool value)
        {
            // The name and address fields lock together with the buttons, so neither can be edited
            // during an attempt.
            _hostButton.interactable = value;
            _joinButton.interactable = value;
            _nameInput.interactable = value;
            _addressInput.interactable = value;
        }

        /// <summary>Viser en statuslinje, om statusteksten finnes.</summary>
        private void SetStatus(string text)
        {
            // Status falls back to an empty string, while the label gets the value as passed.
            Status = text ?? string.Empty;
            if (_statusText != null)
            {
                _statusText.text = text;
            }
        }
    }
}
