/*
 * Client-side HUD for the squat contest. While the local player takes part in a running round that
 * isn't idle, each frame it fills one hint with the sit-down countdown, an out message or the time
 * held, and another with recent eliminations. The two hints are built lazily in the top-left HUD
 * stack and destroyed with this component. Eliminations arrive through the activity's PlayerOut
 * event; the feed keeps at most three lines, each shown for three seconds.
 */
using System.Collections.Generic;
using System.Text;
using MineRex.Core;
using MineRex.Networking;
using MineRex.UiKit;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Обратный отсчёт фазы, состояние игрока и лента выбывших для «Сиди на картонке».
    /// </summary>
    public sealed class SquatHud : MonoBehaviour
    {
        private const float Width = 560f;
        private const float FeedSeconds = 3f;
        private const int FeedLines = 3;

        /// <summary>
        /// Sort keys passed to the top-left corner stack for the state and feed hints.
        /// </summary>
        private const int StateOrder = 6;
        private const int FeedOrder = 4;

        [SerializeField] private SquatActivity _activity;
        [SerializeField] private ActivityRunner _runner;

        private UiHint _state, _feedHint;

        public bool IsShown => _state != null && _state.IsShown;
        public string Text => _state != null && _state.IsShown ? _state.Text : string.Empty;

        public string FeedText => _feedHint != null && _feedHint.IsShown ? _feedHint.Text : string.Empty;

        /// <summary>
        /// Moves the PlayerOut subscription only while enabled; otherwise OnEnable subscribes
        /// later, so the handler is never added twice.
        /// </summary>
        public void Configure(SquatActivity activity, ActivityRunner runner)
        {
            if (isActiveAndEnabled && _activity != null) _activity.PlayerOut -= OnPlayerOut;
            _activity = activity;
            _runner = runner;
            if (isActiveAndEnabled && _activity != null) _activity.PlayerOut += OnPlayerOut;
        }

        private void OnEnable()
        {
            if (_activity != null) _activity.PlayerOut += OnPlayerOut;
        }

        private void OnDisable()
        {
            if (_activity != null) _activity.PlayerOut -= OnPlayerOut;
            HideAll();
        }

        /// <summary>
        /// Destroys the hint objects that Update created.
        /// </summary>
        private void OnDestroy()
        {
            if (_state != null) Destroy(_state.gameObject);
            if (_feedHint != null) Destroy(_feedHint.gameObject);
        }

        private void OnPlayerOut(int clientId, SquatOut reason)
        {
            // Each line stores its expiry in unscaled time, so the feed keeps running when time
            // scale is zero.
            _feed.Add((Loc.T(ReasonKey(reason), NameOf(clientId)), Time.unscaledTime + FeedSeconds));
            // A fourth line pushes out the oldest one.
            if (_feed.Count > FeedLines) _feed.RemoveAt(0);
        }

        /// <summary>
        /// Any other reason, None included, maps to the stood-up key.
        /// </summary>
        internal static string ReasonKey(SquatOut reason)
        {
            switch (reason)
            {
                case SquatOut.Fell:
                    return "rayon.out.fell";
                case SquatOut.LeftCardboard:
                    return "rayon.out.cardboard";
                default:
                    return "rayon.out.stood";
            }
        }

        private void HideAll()
        {
            if (_state != null) _state.Hide();
            if (_feedHint != null) _feedHint.Hide();
        }

        private void Update()
        {
            if (_activity == null || _runner == null || !_runner.IsNetworkSpawned || !_runner.IsLocalParticipant
                || _runner.State != ActivityState.Running || _activity.Phase == SquatActivity.PhaseIdle)
            {
                HideAll();
                return;
            }

            // Builds both hints once, on the first frame the HUD has something to show.
            if (_state == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                var hint = canvas.Layer(UiLayer.Hud);
                var stack = canvas.Corner(UiCorner.TopLeft);
                _state = UiBuilder.Hint(hint, "SquatState", Width);
                _state.Center();
                _state.SetStyle(26f, true);
                stack.Add((RectTransform)_state.transform, StateOrder);
                _feedHint = UiBuilder.Hint(hint, "SquatFeed", Width);
                _feedHint.Center();
                stack.Add((RectTransform)_feedHint.transform, FeedOrder);
            }

            string state;
            if (_activity.Phase == SquatActivity.PhaseSitDown)
            {
                // Seconds are rounded up, so 2.3 s left shows as 3.
                state = Loc.T("rayon.sit_down", Mathf.CeilToInt(_activity.PhaseLeft));
            }
            else if (_activity.IsOut(_runner.LocalClientId))
            {
                state = Loc.T("rayon.you_out") + "\n<size=70%>"
                    + Loc.T("rayon.out_hint") + "</size>";
            }
            else
            {
                state = Loc.T("rayon.holding", _activity.Elapsed.ToString("0")) + "\n<size=70%>"
                    + Loc.T("rayon.hint") + "</size>";
            }
            _state.Show(state, 0f);

            // The builder is reused every frame; lines that have expired are skipped but stay in
            // _feed until newer lines push them out.
            _feedText.Clear();
            string accent = ColorUtility.ToHtmlStringRGB(UiTheme.Accent);
            foreach (var (line, until) in _feed)
            {
                if (Time.unscaledTime > until) continue;
                _feedText.Append(_feedText.Length > 0 ? "\n" : string.Empty)
                    .Append("<color=#").Append(accent).Append('>').Append(line).Append("</color>");
            }

            if (_feedText.Length == 0)
            {
                _feedHint.Hide();
            }
            else
            {
                _feedHint.Show(_feedText.ToString(), 0f);
            }
        }

        /// <summary>
        /// Falls back to "#" and the id when there is no session, no entry, or the name is empty.
        /// </summary>
        private static string NameOf(int clientId)
        {
            return ServiceLocator.TryGet<PlayerSession>(out var session)
                && session.TryGet(clientId, out var entry)
                && !string.IsNullOrEmpty(entry.Name)
                    ? entry.Name
                    : "#" + clientId;
        }

        private readonly List<(string text, float until)> _feed = new();
        private readonly StringBuilder _feedText = new();
    }
}
