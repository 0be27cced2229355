/*
 * Shows the tolob encounter hint and reads the player's answer from the keyboard. Every frame it
 * picks one text by priority: first the open question with its countdown and options, then the
 * crowd's current intent line, then the last outcome for four unscaled seconds. It listens to the
 * crowd's LocalOutcome event while enabled, and it forwards key 1 or 2 to the crowd through
 * RequestChoice. The hint widget is built on first use and destroyed along with this component.
 */
using MineRex.Core;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Подсказка встречи толобов: намерение толпы, просьба и развязка.
    /// </summary>
    public sealed class TolobCrowdHud : MonoBehaviour
    {
        /// <summary>
        /// Hint width, how long an outcome stays visible in unscaled seconds, and the vertical
        /// anchor as a fraction of the canvas height (0.38).
        /// </summary>
        private const float Width = 620f;
        private const float OutcomeSeconds = 4f;
        private const float HeightFraction = 0.38f;

        [SerializeField] private TolobCrowd _crowd;

        /// <summary>
        /// _outcome caches the fully formatted outcome text. _answered blocks a second answer until
        /// the next outcome clears it.
        /// </summary>
        private string _outcome;
        private float _outcomeUntil;
        private bool _answered;
        private UiHint _hint;

        /// <summary>Подсказка на экране — для теста.</summary>
        public bool IsShown => _hint != null && _hint.IsShown;

        /// <summary>Текст подсказки — для теста.</summary>
        public string Text => _hint != null && _hint.IsShown ? _hint.Text : string.Empty;

        /// <summary>
        /// Detaches from the old crowd before swapping, so no handler is left on it. The event is
        /// touched only while the component is active, because OnEnable and OnDisable handle
        /// subscription otherwise, and this avoids subscribing twice.
        /// </summary>
        public void Configure(TolobCrowd crowd)
        {
            if (isActiveAndEnabled && _crowd != null)
            {
                _crowd.LocalOutcome -= OnOutcome;
            }

            _crowd = crowd;
            if (isActiveAndEnabled && _crowd != null)
            {
                _crowd.LocalOutcome += OnOutcome;
            }
        }

        private void OnEnable()
        {
            if (_crowd != null)
            {
                _crowd.LocalOutcome += OnOutcome;
            }
        }

        private void OnDisable()
        {
            if (_crowd != null)
            {
                _crowd.LocalOutcome -= OnOutcome;
            }

            // Hides the widget while disabled, since Update stops refreshing it then.
            if (_hint != null)
            {
                _hint.Hide();
            }
        }

        private void OnDestroy()
        {
            // The hint is built by UiBuilder on the canvas's HUD layer, so it is removed
            // explicitly here.
            if (_hint != null)
            {
                Destroy(_hint.gameObject);
            }
        }

        /// <summary>Ключ итоговой фразы — отдельно, чтобы проверяться без сцены.</summary>
        internal static string OutcomeKey(SmokeOutcome outcome)
        {
            // Any value other than Shoved or Escort maps to the "left" key. These match the Smoke
            // form of TolobEncounterRules.OutcomeKey.
            switch (outcome)
            {
                case SmokeOutcome.Shoved:
                    return "tolobs.outcome.shoved";
                case SmokeOutcome.Escort:
                    return "tolobs.outcome.escort";
                default:
                    return "tolobs.outcome.left";
            }
        }

        /// <summary>Показ репутации: плюс и минус со знаком, ноль без знака.</summary>
        internal static string FormatReputation(int value)
        {
            // Examples: 5 gives "+5", -3 gives "−3" with a typographic minus sign, and 0 gives
            // "0".
            if (value > 0)
            {
                return "+" + value;
            }

            return value < 0 ? "−" + (-value) : "0";
        }

        private void OnOutcome(SmokeOutcome outcome)
        {
            // The text is fixed when the event fires, so later changes to the encounter kind or
            // reputation do not alter the outcome shown during its four seconds.
            _outcome = Loc.T(TolobEncounterRules.OutcomeKey(_crowd.LocalEncounter, outcome))
                + "\n<size=80%>" + Loc.T("tolobs.reputation", FormatReputation(_crowd.LocalReputation)) + "</size>";
            _outcomeUntil = Time.unscaledTime + OutcomeSeconds;
            // Re-arms input so the next question can be answered.
            _answered = false;
        }

        private void Update()
        {
            // The view refreshes before the input checks, so the hint updates even on frames where
            // the input path returns early.
            RefreshView();

            Keyboard keyboard = Keyboard.current;
            // Input is ignored with no crowd, no open question, an answer already sent, no
            // keyboard, or while a UI element holds input focus.
            if (_crowd == null || _crowd.LocalAskLeft <= 0f || _answered || keyboard == null || UiInputFocus.IsBlocking())
            {
                return;
            }

            // Key 1 on either the top row or the numpad refuses (NoSmoke), and key 2 agrees
            // (Talk). The else-if allows at most one answer per frame.
            if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
            {
                Answer(SmokeChoice.NoSmoke);
            }
            else if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
            {
                Answer(SmokeChoice.Talk);
            }
        }

        private void Answer(SmokeChoice choice)
        {
            // Set first, so the next refresh drops the question even if the crowd's ask timer has
            // not yet reached zero.
            _answered = true;
            _crowd.RequestChoice(choice);
        }

        private void RefreshView()
        {
            if (_crowd == null)
            {
                return;
            }

            string text = null;
            // The countdown rounds up: 2.3 s left shows 3. The options line is keyed per encounter
            // kind.
            if (_crowd.LocalAskLeft > 0f && !_answered)
            {
                TolobEncounter kind = _crowd.LocalEncounter;
                text = Loc.T("tolobs.ask", Loc.T(TolobEncounterRules.LineKey(kind)), Mathf.CeilToInt(_crowd.LocalAskLeft))
                    + "\n<size=80%>" + Loc.T(TolobEncounterRules.OptionsKey(kind)) + "</size>";
            }
            else if (!string.IsNullOrEmpty(_crowd.LocalIntentKey))
            {
                text = Loc.T(_crowd.LocalIntentKey);
            }
            else if (_outcome != null && Time.unscaledTime < _outcomeUntil)
            {
                text = _outcome;
            }

            // With no text to show, an existing hint is hidden, not destroyed, so it can be
            // reused.
            if (text == null)
            {
                if (_hint != null && _hint.IsShown)
                {
                    _hint.Hide();
                }

                return;
            }

            // Built once, on the first frame that has text. The anchors centre it horizontally at
            // HeightFraction of the height.
            if (_hint == null)
            {
                _hint = UiBuilder.Hint(UiCanvas.GetOrCreate().Layer(UiLayer.Hud), "TolobAsk", Width);
                _hint.Center();
                _hint.SetStyle(26f, true);
                RectTransform rect = (RectTransform)_hint.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, HeightFraction);
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = new Vector2(Width, rect.sizeDelta.y);
            }

            _hint.Show(text);
        }
    }
}
