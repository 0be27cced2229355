/*
 * Shows the local player's excavation status and a short feed of recent finds while they take part
 * in a running round. While enabled, it listens to the activity's FindRevealed event and queues a
 * localised line for each reveal. Update creates two hint panels on the shared HUD canvas the
 * first time they are needed. On each frame it refreshes the status counts and lists the feed
 * entries that have not expired. When the player is not a running participant, both panels are
 * hidden.
 */
using System.Collections.Generic;
using System.Text;
using MineRex.Core;
using MineRex.UiKit;
using UnityEngine;

namespace MineRex.Activities.Excavation
{
    /// <summary>
    /// Статус раскопок: сколько раскрыто, и лента последних находок — с именем и сломана ли.
    /// </summary>
    public sealed class ExcavationHud : MonoBehaviour
    {
        /// <summary>
        /// Panel width, how long a feed line stays visible in unscaled seconds, and how many lines
        /// are kept.
        /// </summary>
        private const float Width = 600f;
        private const float FeedSeconds = 3f;
        private const int FeedLines = 3;

        // Порядок плашек в колонке правого верхнего угла.
        private const int StateOrder = 6;
        private const int FeedOrder = 4;

        [SerializeField] private ExcavationActivity _activity;
        [SerializeField] private ActivityRunner _runner;

        private UiHint _state;
        private UiHint _feedHint;
        /// <summary>
        /// Each entry carries the unscaled time after which it is no longer shown.
        /// </summary>
        private readonly List<(string Text, float Until)> _feed = new();
        private readonly StringBuilder _feedText = new();

        /// <summary>Тестовый контакт: видна ли сама плашка (проверяет тесты, а не рендер).</summary>
        public bool IsShown => _state != null && _state.IsShown;

        /// <summary>Тестовый контакт: то, что плашка сейчас показывает.</summary>
        public string Text => _state != null && _state.IsShown ? _state.Text : string.Empty;

        /// <summary>Тестовый контакт: лента последних находок.</summary>
        public string FeedText => _feedHint != null && _feedHint.IsShown ? _feedHint.Text : string.Empty;

        public void Configure(ExcavationActivity activity, ActivityRunner runner)
        {
            // The subscription is only moved while enabled. Otherwise OnEnable subscribes later,
            // and moving it here too would subscribe twice.
            if (isActiveAndEnabled && _activity != null)
            {
                _activity.FindRevealed -= OnFindRevealed;
            }

            _activity = activity;
            _runner = runner;

            if (isActiveAndEnabled && _activity != null)
            {
                _activity.FindRevealed += OnFindRevealed;
            }
        }

        private void OnEnable()
        {
            if (_activity != null)
            {
                _activity.FindRevealed += OnFindRevealed;
            }
        }

        private void OnDisable()
        {
            if (_activity != null)
            {
                _activity.FindRevealed -= OnFindRevealed;
            }
            HideAll();
        }

        private void OnDestroy()
        {
            // The panels are created under the canvas layer, not under this object, so they must
            // be destroyed explicitly.
            if (_state != null)
            {
                Destroy(_state.gameObject);
            }

            if (_feedHint != null)
            {
                Destroy(_feedHint.gameObject);
            }
        }

        private void OnFindRevealed(string nameKey, bool cracked)
        {
            _feed.Add((Loc.T(cracked ? "excavation.found_cracked" : "excavation.found", Loc.T(nameKey)), Time.unscaledTime + FeedSeconds));
            // Only new reveals push the oldest line out. Expired lines stay in the list but are
            // skipped when the text is built.
            if (_feed.Count > FeedLines)
            {
                _feed.RemoveAt(0);
            }
        }

        private void HideAll()
        {
            if (_state != null)
            {
                _state.Hide();
            }

            if (_feedHint != null)
            {
                _feedHint.Hide();
            }
        }

        private void Update()
        {
            // Both panels are hidden unless this client is a spawned participant in a running
            // round.
            if (_activity == null || _runner == null || !_runner.IsNetworkSpawned || !_runner.IsLocalParticipant || _runner.State != ActivityState.Running)
            {
                HideAll();
                return;
            }

            // Built once and then reused. The column order keeps the status above or below the
            // feed in the top-right corner.
            if (_state == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                var layer = canvas.Layer(UiLayer.Hud);
                var column = canvas.Corner(UiCorner.TopRight);
                _state = UiBuilder.Hint(layer, "ExcavationState", Width);
                _state.Center();
                column.Add((RectTransform)_state.transform, StateOrder);
                _feedHint = UiBuilder.Hint(layer, "ExcavationFeed", Width);
                _feedHint.Center();
                column.Add((RectTransform)_feedHint.transform, FeedOrder);
            }

            _state.Show(Loc.T("excavation.status", _activity.Revealed, _activity.Buried, _activity.InMuseum, _activity.Broken)
                + "\n<size=75%>" + Loc.T("excavation.hint") + "</size>");

            _feedText.Clear();
            var accentHex = ColorUtility.ToHtmlStringRGB(UiTheme.Accent);
            foreach (var entry in _feed)
            {
                // Uses unscaled time, so feed lines still expire while the game is paused or
                // slowed.
                if (Time.unscaledTime > entry.Until)
                {
                    continue;
                }

                _feedText.Append(_feedText.Length > 0 ? "\n" : string.Empty).Append("<color=#").Append(accentHex).Append('>').Append(entry.Text).Append("</color>");
            }

            // The feed panel is hidden when no line is still current, rather than showing an empty
            // box.
            if (_feedText.Length > 0)
            {
                _feedHint.Show(_feedText.ToString());
            }
            else
            {
                _feedHint.Hide();
            }
        }
    }
}
