/*
 * Shows the local player's fishing state in a bottom panel and turns mouse or gamepad input into
 * requests to FishingService. Each frame, Update reads the service's LocalState, rebuilds or hides
 * the panel through RefreshView, and then sends a hook request or advances the fight through Step.
 * Step keeps a ReelModel built from the difficulty the server sent and reports the fight's result
 * back once. Service messages reach OnMessage through the LocalMessage event and stay on screen
 * for a few seconds.
 */
using System;
using MineRex.Core;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Клиентский интерфейс рыбалки (как у стрелковых активностей — служба + вью): панелька внизу с
    /// полоской прогресса и полоской натяжения, мигающая надпись — рыба клюёт. Посторонним не показывается.
    /// Ловить: ЛКМ (геймпад — правый триггер) — подсечка в момент клёва; в бое — держать чтобы тянуть.
    /// </summary>
    public sealed class FishingHud : MonoBehaviour
    {
        /// <summary>
        /// Bars and hints all use PanelWidth, so the column is 460 units wide, and the panel sits
        /// 150 units above the bottom edge.
        /// </summary>
        private const float PanelWidth = 460f, BarHeight = 32f, BottomOffset = 150f;
        private const float MessageSeconds = 3f;

        [SerializeField] private FishingService _service;
        /// <summary>
        /// Built lazily by Step for each hooked fish and cleared by Update as soon as the state
        /// leaves reeling, so a new fight never reuses an old model.
        /// </summary>
        private ReelModel _reel;
        /// <summary>
        /// Keeps RequestLand to a single call per fight, because the model can stay Done across
        /// many frames.
        /// </summary>
        private bool _landSent;
        /// <summary>
        /// _nextJerk counts down to the next fish jerk, and _jerk counts down how long the current
        /// jerk lasts.
        /// </summary>
        private float _nextJerk, _jerk;
        private string _message;
        /// <summary>
        /// Measured in unscaled time, so pausing or slowing the game does not stretch how long a
        /// message stays up.
        /// </summary>
        private float _messageUntil;

        private RectTransform _panel;
        private UiHint _messageHint, _stateHint, _reelHint;
        private UiBar _progress, _tension;

        // ---- только для тестов ----
        internal ReelModel Reel => _reel;
        internal string LastMessage => _message;
        // ---- /только для тестов ----

        public string StateText => _stateHint != null && _stateHint.IsShown ? _stateHint.Text : string.Empty;
        /// <summary>
        /// Checks only the progress bar, since RefreshView always switches both bars on and off
        /// together.
        /// </summary>
        public bool AreBarsShown => _progress != null && _progress.gameObject.activeSelf;

        /// <summary>
        /// While the component is active, OnEnable has already subscribed to the old service, so it
        /// is unsubscribed first and the new one is subscribed here. While inactive, OnEnable does
        /// the subscribing later, which avoids a double subscription.
        /// </summary>
        public void Configure(FishingService service)
        {
            if (isActiveAndEnabled && _service != null)
            {
                _service.LocalMessage -= OnMessage;
            }

            _service = service;
            if (isActiveAndEnabled && _service != null)
            {
                _service.LocalMessage += OnMessage;
            }
        }

        private void OnEnable()
        {
            if (_service != null)
            {
                _service.LocalMessage += OnMessage;
            }
        }

        /// <summary>
        /// Only hides the panel, because it lives under the shared canvas and not under this
        /// object.
        /// </summary>
        private void OnDisable()
        {
            if (_service != null)
            {
                _service.LocalMessage -= OnMessage;
            }

            if (_panel != null)
            {
                _panel.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Destroyed by hand for the same reason: the panel is parented to the canvas layer and
        /// would otherwise outlive this component.
        /// </summary>
        private void OnDestroy()
        {
            if (_panel != null)
            {
                Destroy(_panel.gameObject);
            }
        }

        /// <summary>
        /// The key is localized once on arrival, and each new message replaces the previous one and
        /// restarts the 3-second timer.
        /// </summary>
        private void OnMessage(string key)
        {
            _message = Loc.T(key);
            _messageUntil = Time.unscaledTime + MessageSeconds;
        }

        /// <summary>
        /// Pressed fires only on the frame the button goes down (a single hook attempt). Held stays
        /// true for as long as the button is pressed (reeling in).
        /// </summary>
        private static bool Pressed() =>
            (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            || (Gamepad.current != null && Gamepad.current.rightTrigger.wasPressedThisFrame);

        private static bool Held() =>
            (Mouse.current != null && Mouse.current.leftButton.isPressed)
            || (Gamepad.current != null && Gamepad.current.rightTrigger.isPressed);

        private void Update()
        {
            if (_service == null || !_service.IsNetworkSpawned)
            {
                HidePanel();
                return;
            }

            // The state comes from the last TargetStateRpc, so it changes only when the server
            // says so.
            byte state = _service.LocalState;
            if (state != FishingService.StateReeling)
            {
                _reel = null; // следующий заброс — новая рыба
                _landSent = false;
            }

            // The view refreshes before the input-focus check, so the panel keeps updating while
            // another UI window holds input.
            RefreshView(state);

            if (UiInputFocus.IsBlocking())
            {
                return;
            }

            if (state == FishingService.StateWaiting || state == FishingService.StateBite)
            {
                if (Pressed())
                {
                    _service.RequestHook();
                }
            }
            else if (state == FishingService.StateReeling)
            {
                // Runs on scaled delta time, unlike the message timer. Not reeling while the
                // button is up is also passed to the model.
                Step(Time.deltaTime, Held());
            }
        }

        /// <summary>Шаг боя (доступен тестам).</summary>
        internal void Step(float deltaTime, bool reeling)
        {
            // Built from the difficulty the server sent with the reeling state. Without a config,
            // fixed tuning values are used.
            if (_reel == null)
            {
                _reel = _service.Config != null
                    ? _service.Config.CreateReel(_service.LocalDifficulty)
                    : new ReelModel(_service.LocalDifficulty, 0.28f, 0.18f, 0.8f, 0.08f);
            }

            _nextJerk -= deltaTime;
            if (_nextJerk <= 0f)
            {
                // Every 0.6–1.8 s (random) a jerk starts, lasting 0.25 s.
                _nextJerk = UnityEngine.Random.Range(0.6f, 1.8f);
                _jerk = 0.25f;
            }

            // With 0.1 s frames, _jerk goes 0.25 → 0.15 → 0.05 → -0.05, so jerking is 1 for three
            // frames and then 0 until the next jerk.
            float jerking = _jerk > 0f ? 1f : 0f;
            _jerk -= deltaTime;
            _reel.Step(deltaTime, reeling, jerking);

            // The server accepts a land request only after a hook, and it removes the cast when it
            // does.
            if (_reel.Done && !_landSent)
            {
                _landSent = true;
                _service.RequestLand(_reel.Caught);
            }
        }

        private void HidePanel()
        {
            if (_panel != null && _panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(false);
            }
        }

        private void Build()
        {
            UiCanvas ui = UiCanvas.GetOrCreate();

            // The panel is a child of the shared canvas's Windows layer, which is why OnDisable
            // and OnDestroy manage it directly.
            _panel = UiBuilder.Column(ui.Layer(UiLayer.Windows), "FishingPanel", 8f);
            UiBuilder.AnchorBottomCenter(_panel, PanelWidth, BottomOffset);
            // The fitter makes the column's height follow its children, so hidden hints and bars
            // collapse the panel.
            _panel.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _panel.GetComponent<VerticalLayoutGroup>().childAlignment = TextAnchor.LowerCenter;

            // The order children are created in sets the top-to-bottom order: message, state,
            // progress, tension, reel hint.
            _messageHint = UiBuilder.Hint(_panel, "Message", PanelWidth);
            _messageHint.Center();
            _stateHint = UiBuilder.Hint(_panel, "State", PanelWidth);
            _stateHint.Center();
            _stateHint.SetStyle(28f, true);
            _progress = UiBuilder.Bar(_panel, "Progress", PanelWidth, BarHeight);
            _tension = UiBuilder.Bar(_panel, "Tension", PanelWidth, BarHeight);
            _reelHint = UiBuilder.Hint(_panel, "ReelHint", PanelWidth);
            _reelHint.Center();
        }

        private void RefreshView(int state)
        {
            if (_panel == null)
            {
                Build();
            }

            bool waiting = state == FishingService.StateWaiting;
            bool bite = state == FishingService.StateBite;
            // Needs the model as well as the state. On the first reeling frame, RefreshView runs
            // before Step creates the model, so the bars appear one frame later. They also stay
            // hidden while input is blocked.
            bool reeling = state == FishingService.StateReeling && _reel != null;
            bool messageShown = _message != null && Time.unscaledTime < _messageUntil;

            // A pending message alone keeps the panel visible after fishing ends, for example to
            // show why the fish was lost.
            if (!waiting && !bite && !reeling && !messageShown)
            {
                HidePanel();
                return;
            }

            if (!_panel.gameObject.activeSelf)
            {
                _panel.gameObject.SetActive(true);
            }

            if (messageShown)
            {
                _messageHint.Show(_message);
            }
            else
            {
                _messageHint.Hide();
            }

            if (waiting)
            {
                _stateHint.Show(Loc.T("fishing.waiting"));
            }
            else if (bite)
            {
                // Time × 4 wrapped to [0,1) alternates the colour every 0.125 s. At t = 1.1 s it
                // gives 0.4 (accent), and at t = 1.2 s it gives 0.8 (normal text).
                string color = ColorUtility.ToHtmlStringRGB(
                    Mathf.Repeat(Time.unscaledTime * 4f, 1f) < 0.5f ? UiTheme.Accent : UiTheme.Text);
                _stateHint.Show($"<color=#{color}>{Loc.T("fishing.bite")}</color>");
            }
            else
            {
                _stateHint.Hide();
            }

            _progress.gameObject.SetActive(reeling);
            _tension.gameObject.SetActive(reeling);
            if (reeling)
            {
                _progress.Set(_reel.Progress, UiTheme.Accent, Loc.T("fishing.progress"));
                // Tension above 0.75 turns the bar to the danger colour, and anything at or below
                // it stays dim.
                _tension.Set(_reel.Tension, _reel.Tension > 0.75f ? UiTheme.Danger : UiTheme.TextDim,
                    Loc.T("fishing.tension"));
                _reelHint.Show(Loc.T("fishing.reel_hint"));
            }
            else
            {
                _reelHint.Hide();
            }
        }
    }
}
