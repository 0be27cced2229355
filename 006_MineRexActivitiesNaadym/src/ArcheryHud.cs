/*
 * Shows the local player's archery HUD and turns left-mouse presses into shots. Each frame, Update
 * checks through the runner that the network is spawned, the local client is a participant and the
 * activity is running. If any check fails, it cancels the draw and hides everything. Otherwise it
 * reads the mouse, builds the UI on first use, shows the hint on the first active frame, and
 * refreshes text and bars. Shot events set a short hit/miss caption, but only for the local
 * shooter. The Shot subscription follows enable and disable, and Configure moves it when the
 * activity changes.
 */
using MineRex.Core;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TMPro;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// HUD стрельбы: статистика (стрелы, очки, ветер), шкала натяжения, пока зажата
    /// кнопка, и надпись попадания/промаха. Прицел — направление камеры.
    /// </summary>
    public sealed class ArcheryHud : MonoBehaviour
    {
        /// <summary>
        /// Sort positions inside the corner stacks used in Build.
        /// </summary>
        public const int PanelOrder = 3;
        public const int HintOrder = 12;
        private const float PanelWidth = 320f;
        private const float HintWidth = 420f;
        /// <summary>
        /// The hint is shown once for this long each time the HUD becomes active.
        /// </summary>
        private const float HintSeconds = 8f;
        /// <summary>
        /// Compared against unscaledTime, so the caption lasts two real seconds whatever the time
        /// scale.
        /// </summary>
        private const float ResultSeconds = 2f;
        private const float DrawBarWidth = 180f;
        private const float DrawBarHeight = 12f;
        /// <summary>
        /// Pixels below screen centre for the draw bar.
        /// </summary>
        private const float DrawBarBelowCenter = 46f;
        private const float ResultFromTop = 0.3f;

        [SerializeField] private ArcheryActivity _activity;
        [SerializeField] private ActivityRunner _runner;

        /// <summary>
        /// Null until the local player's first shot, then replaced on each later one.
        /// </summary>
        private string _result;
        private float _resultUntil;
        /// <summary>
        /// Tracks the move into the active state, so the hint fires once per activation.
        /// </summary>
        private bool _wasActive;
        /// <summary>
        /// Negative means the button is not being held; otherwise this is Time.time when the press
        /// began.
        /// </summary>
        private float _drawStart = -1f;

        private RectTransform _panel;
        private TextMeshProUGUI _stats;
        private UiHint _hint;
        private UiBar _draw;
        private TextMeshProUGUI _resultLabel;

        public void Configure(ArcheryActivity activity, ActivityRunner runner)
        {
            // The handler is taken off the old activity before the swap and put on the new one
            // only while enabled, matching OnEnable and OnDisable so nothing is subscribed twice.
            if (isActiveAndEnabled && _activity != null)
                _activity.Shot -= OnShot;
            _activity = activity;
            _runner = runner;
            if (isActiveAndEnabled && _activity != null)
                _activity.Shot += OnShot;
        }

        public bool IsShown => _panel != null && _panel.gameObject.activeSelf;

        private void OnEnable()
        {
            if (_activity != null)
                _activity.Shot += OnShot;
        }

        private void OnDisable()
        {
            if (_activity != null)
                _activity.Shot -= OnShot;
            // Clears any visible HUD along with the subscription.
            Hide();
        }

        private void OnDestroy()
        {
            // Build creates these under the canvas overlay, so each is destroyed here.
            Component[] bits = { _panel, _hint, _draw, _resultLabel };
            foreach (Component bit in bits)
                if (bit != null)
                    Destroy(bit.gameObject);
        }

        private bool Active => _activity != null && _runner != null
            && _runner.IsNetworkSpawned && _runner.IsLocalParticipant && _runner.State == ActivityState.Running;

        private void OnShot(int shooter, int points)
        {
            // Ignores other players' shots.
            if (_runner != null && shooter == _runner.LocalClientId)
            {
                _result = points > 0 ? Loc.T("archery.hit", points) : Loc.T("archery.miss");
                _resultUntil = Time.unscaledTime + ResultSeconds;
            }
        }

        private void Update()
        {
            if (!Active)
            {
                // Dropping the draw here keeps a release after the round ends from firing a shot.
                _drawStart = -1f;
                _wasActive = false;
                Hide();
                return;
            }

            // Runs before Build because it uses only _activity, not the built UI.
            HandleMouse();
            if (_panel == null)
                Build();
            if (!_wasActive)
            {
                _wasActive = true;
                // Build has run by this point, so _hint is set.
                _hint.Show(UiHint.AsList(Loc.T("archery.hint")), HintSeconds);
            }
            Refresh();
        }

        // Зажатая левая кнопка копит выдержку; отпускание отправляет выстрел по текущему
        // направлению камеры. Пока открыт UI, перехватывающий ввод, натяжение
        // сбрасывается — иначе клики по нему запускали бы выстрел.
        private void HandleMouse()
        {
            Mouse mouse = Mouse.current;
            // With no mouse, a blocking UI, or no arrows left, any draw in progress is cancelled.
            if (mouse == null || UiInputFocus.IsBlocking() || _activity.LocalArrowsLeft <= 0)
            {
                _drawStart = -1f;
                return;
            }
            // The press starts timing; the release sends the raw held seconds, which the server
            // clamps and maps to speed.
            if (mouse.leftButton.wasPressedThisFrame)
                _drawStart = Time.time;
            else if (mouse.leftButton.wasReleasedThisFrame && _drawStart >= 0f)
            {
                Camera cam = Camera.main;
                // With no main camera the draw is dropped without a shot.
                if (cam != null)
                    _activity.RequestShoot(cam.transform.forward, Time.time - _drawStart);
                _drawStart = -1f;
            }
        }

        private void Build()
        {
            UiCanvas canvas = UiCanvas.GetOrCreate();
            RectTransform overlay = canvas.Layer(UiLayer.Hud);

            _panel = UiBuilder.Panel(overlay, "Archery");
            _panel.GetComponent<Image>().sprite = UiSkin.HelpBox;
            _panel.gameObject.AddComponent<LayoutElement>().preferredWidth = PanelWidth;
            _stats = UiBuilder.Label(_panel, "Stats", 20f, TextAlignmentOptions.TopLeft);
            canvas.Corner(UiCorner.TopRight).Add(_panel, PanelOrder);

            _hint = UiBuilder.Hint(overlay, "ArcheryHint", HintWidth);
            canvas.Corner(UiCorner.BottomCenter).Add((RectTransform)_hint.transform, HintOrder);

            _draw = UiBuilder.Bar(overlay, "Draw", DrawBarWidth, DrawBarHeight);
            RectTransform drawRect = (RectTransform)_draw.transform;
            // Anchored at screen centre, then moved down by DrawBarBelowCenter.
            drawRect.anchorMax = drawRect.anchorMin = new Vector2(0.5f, 0.5f);
            drawRect.sizeDelta = new Vector2(DrawBarWidth, DrawBarHeight);
            drawRect.anchoredPosition = new Vector2(0f, -DrawBarBelowCenter);
            _draw.gameObject.SetActive(false);

            _resultLabel = UiBuilder.OverlayLabel(overlay, "Result", 40f, TextAlignmentOptions.Center);
            UiBuilder.AnchorFromTop(_resultLabel.rectTransform, 600f, ResultFromTop);
            _resultLabel.rectTransform.sizeDelta = new Vector2(600f, 56f);
            _resultLabel.gameObject.SetActive(false);
        }

        private void Refresh()
        {
            _panel.gameObject.SetActive(true);
            Vector3 wind = _activity.Wind;
            // Проекция на горизонталь камеры; знак показывает снос вправо/влево
            float lateral = Vector3.Dot(wind, Camera.main != null ? Camera.main.transform.right : Vector3.right);
            // A projection between -0.2 and 0.2 shows "·". Example: wind (0.1, 0, 0) seen along
            // world right gives 0.1, so "·".
            string windLabel = lateral > 0.2f ? "→" : lateral < -0.2f ? "←" : "·";
            SetText(_stats, Loc.T("archery.stats", _activity.LocalArrowsLeft, _activity.LocalTotal, windLabel,
                wind.magnitude.ToString("0.0")));

            NaadymConfig config = _activity.Config;
            // Needs the config for the MinDraw..FullDraw range.
            bool drawing = _drawStart >= 0f && config != null;
            _draw.gameObject.SetActive(drawing);
            if (drawing)
            {
                // InverseLerp clamps to 0..1. Example: MinDraw 0.2 and FullDraw 1.2 with 0.7 s
                // held give 0.5; holding longer stays at 1.
                float value = Mathf.InverseLerp(config.MinDraw, config.FullDraw, Time.time - _drawStart);
                _draw.Set(value, UiTheme.Accent, string.Empty);
            }

            // The last caption stays until its expiry and is not cleared afterwards.
            bool resultShown = _result != null && Time.unscaledTime < _resultUntil;
            _resultLabel.gameObject.SetActive(resultShown);
            if (resultShown)
                SetText(_resultLabel, _result);
        }

        private void Hide()
        {
            // Before Build nothing exists to hide.
            if (_panel == null)
                return;
            _panel.gameObject.SetActive(false);
            _hint.Hide();
            _draw.gameObject.SetActive(false);
            _resultLabel.gameObject.SetActive(false);
        }

        private static void SetText(TextMeshProUGUI label, string text)
        {
            // Writing only on change keeps the label from being marked dirty every frame.
            if (label.text != text)
                label.text = text;
        }
    }
}
