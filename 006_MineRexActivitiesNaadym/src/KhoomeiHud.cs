/*
 * Draws the rhythm playfield for the local participant and turns arrow-key presses into press
 * requests on the activity. Each frame, Update first starts or stops the looping drone, then
 * RefreshView hides the field or builds it on first need and lays out pooled note rows from the
 * activity's chart at its current song time. After that it reads the keys. Judged events arrive
 * through a subscription that OnEnable, OnDisable and Configure keep balanced. OnJudged stores the
 * verdict that RefreshView shows and plays the hit clip. Both synthesised clips and the field,
 * which hangs under the shared canvas rather than this object, are destroyed here in OnDestroy.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using MineRex.Core;
using MineRex.UiKit;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// The khoomei playfield: three lanes, notes falling towards a line, one
    /// key per lane. Self-building so the activity needs nothing wired in the
    /// scene.
    /// </summary>
    public sealed class KhoomeiHud : MonoBehaviour
    {
        [SerializeField]
        private KhoomeiActivity _activity;

        [SerializeField]
        private ActivityRunner _runner;

        [SerializeField]
        private AudioSource _audio;

        private AudioClip _drone;
        private AudioClip _hit;

        /// <summary>
        /// OnEnable only subscribes while this component is enabled, so the handler is moved from
        /// the old activity to the new one only in that state. If this is called while disabled,
        /// OnEnable later subscribes to the new activity.
        /// </summary>
        public void Configure(KhoomeiActivity activity, ActivityRunner runner, AudioSource audio)
        {
            if (isActiveAndEnabled && _activity != null)
            {
                _activity.Judged -= OnJudged;
            }

            _activity = activity;
            _runner = runner;
            _audio = audio;

            if (isActiveAndEnabled && _activity != null)
            {
                _activity.Judged += OnJudged;
            }
        }

        /// <summary>
        /// False until Build has created the field.
        /// </summary>
        public bool IsShown =>
            _field != null && _field.gameObject.activeSelf;

        /// <summary>How many note rows are on screen right now.</summary>
        public int VisibleNotes
        {
            get
            {
                int count = 0;
                // Counts pooled rows that RefreshView left active this frame, not chart notes.
                foreach (var note in _notes)
                {
                    count += note.gameObject.activeSelf ? 1 : 0;
                }

                return count;
            }
        }

        /// <summary>
        /// Empty until Build has created the label.
        /// </summary>
        public string ScoreText => _score != null ? _score.text : string.Empty;

        /// <summary>
        /// Indexed by lane, matching the left, down and right keys that Update reads for lanes 0, 1
        /// and 2.
        /// </summary>
        private static readonly string[] KeyLabels = { "←", "↓", "→" };

        /// <summary>Width of one lane, so three lanes span the panel.</summary>
        private const float LaneWidth = 90f;

        /// <summary>Seconds a note spends travelling from spawn edge to the line.</summary>
        private const float FallSeconds = 1.6f;

        private const float HitLineFromBottom = 300f;

        /// <summary>
        /// Pixels a note moves over FallSeconds, so one second of time to the line is 420 / 1.6 =
        /// 262.5 px.
        /// </summary>
        private const float FieldHeight = 420f;
        private const float NoteHeight = 18f;

        /// <summary>Seconds a verdict stays on screen.</summary>
        private const float JudgeSeconds = 0.5f;

        /// <summary>Side margin separating the panel from its notes.</summary>
        private const float FramePad = 8f;

        /// <summary>Vertical note position at the moment it reaches the line.</summary>
        private const float BelowLine = 56f;

        /// <summary>Upper bound on live note rows, a safety net only.</summary>
        private const int MaxNotes = 64;

        private RectTransform _field;
        private RectTransform _notesRoot;
        private Image[] _lines;
        private TextMeshProUGUI[] _keys;
        private TextMeshProUGUI _score;
        private TextMeshProUGUI _judgeLabel;
        /// <summary>
        /// Per lane, the unscaled time until which the key and line show the accent colour; sized
        /// for the three lanes.
        /// </summary>
        private readonly float[] _laneFlash = new float[3];
        private readonly System.Collections.Generic.List<RectTransform> _notes = new();

        private string _judge;
        /// <summary>
        /// Unscaled time, so a changed time scale does not stretch how long the verdict stays up.
        /// </summary>
        private float _judgeUntil;

        /// <summary>
        /// If any condition fails, the field is hidden, the drone stops and keys are ignored.
        /// </summary>
        private bool Active =>
            _activity != null
                && _runner != null
                && _runner.IsNetworkSpawned
                && _runner.IsLocalParticipant
                && _runner.State == ActivityState.Running
                && _activity.IsPlaying;

        private void OnEnable()
        {
            if (_activity != null)
            {
                _activity.Judged += OnJudged;
            }
        }

        /// <summary>
        /// The field is parented to the canvas, not to this object, so disabling this component
        /// would not hide it by itself.
        /// </summary>
        private void OnDisable()
        {
            if (_activity != null)
            {
                _activity.Judged -= OnJudged;
            }

            if (_field != null)
            {
                _field.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Clips made by AudioClip.Create and the canvas-parented field are not children of this
        /// object, so they are destroyed explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (_drone != null)
            {
                Destroy(_drone);
            }

            if (_hit != null)
            {
                Destroy(_hit);
            }

            if (_field != null)
            {
                Destroy(_field.gameObject);
            }
        }

        /// <summary>
        /// A press with 3 or more points reads as perfect, with 1 or 2 as good, and with 0 as miss.
        /// The server also sends 0 when the lane has no unconsumed note left.
        /// </summary>
        private void OnJudged(int points)
        {
            _judge = Loc.T(
                points >= KhoomeiJudge.PerfectPoints
                    ? "khoomei.perfect"
                    : points > 0 ? "khoomei.good" : "khoomei.miss");
            _judgeUntil = Time.unscaledTime + JudgeSeconds;

            if (points > 0 && _audio != null)
            {
                // Created on the first accepted press and reused afterwards; OnDestroy frees it.
                _hit ??= KhoomeiSynth.Clip(
                    "KhoomeiHit", KhoomeiSynth.Hit());
                // Scaled by the effects volume, or at full volume when no settings are loaded.
                _audio.PlayOneShot(_hit, SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f);
            }
        }

        /// <summary>
        /// Drone and view run before the Active check so they can also shut down when the song is
        /// no longer active. Input is read only while active and while no UI element holds focus.
        /// </summary>
        private void Update()
        {
            UpdateDrone();
            RefreshView();

            var keyboard = Keyboard.current;
            if (!Active || keyboard == null || UiInputFocus.IsBlocking())
            {
                return;
            }

            Press(keyboard.leftArrowKey.wasPressedThisFrame, 0);
            Press(keyboard.downArrowKey.wasPressedThisFrame, 1);
            Press(keyboard.rightArrowKey.wasPressedThisFrame, 2);
        }

        private void Press(bool pressed, int lane)
        {
            if (!pressed)
            {
                return;
            }

            // The flash is set before the server answers, so the lane lights for 0.12 s whether or
            // not the press scores.
            _laneFlash[lane] = Time.unscaledTime + 0.12f;
            _activity.RequestPress(lane);
        }

        /// <summary>
        /// Loops the drone while the song is active and stops it otherwise.
        /// </summary>
        private void UpdateDrone()
        {
            if (_audio == null)
            {
                return;
            }

            if (Active)
            {
                // Only starts when the source is idle, so the loop is not restarted every frame.
                if (!_audio.isPlaying)
                {
                    _drone ??= KhoomeiSynth.Clip(
                        "KhoomeiDrone",
                        KhoomeiSynth.Drone(8f));
                    _audio.clip = _drone;
                    _audio.loop = true;
                    // Half of the effects volume, e.g. 0.5 × 0.8 = 0.4.
                    _audio.volume = 0.5f * (SettingsService.CurrentOrNull()?.EffectsVolume ?? 1f);
                    _audio.Play();
                }
            }
            else if (_audio.isPlaying && _audio.clip == _drone)
            {
                _audio.Stop();
            }
        }

        private void Build()
        {
            var canvas = UiCanvas.GetOrCreate();
            // 90 × 3 + 8 × 2 = 286 px, so the three lanes sit inside an 8 px frame on each side.
            const float width = LaneWidth * KhoomeiChart.Lanes + FramePad * 2f;
            const float height = 484f;

            _field = new GameObject("KhoomeiField",
                typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _field.SetParent(canvas.Layer(UiLayer.Hud), false);
            _field.anchorMin = _field.anchorMax = new Vector2(0.5f, 0f);
            _field.pivot = new Vector2(0.5f, 0f);
            _field.sizeDelta = new Vector2(width, height);
            // Bottom-centre anchor and pivot: the panel is centred horizontally and its bottom
            // edge sits 244 px up the HUD layer.
            _field.anchoredPosition = new Vector2(0f, 244f);

            var panel = _field.GetComponent<Image>();
            panel.sprite = UiSkin.Card;
            panel.type = Image.Type.Sliced;
            panel.raycastTarget = false;

            // The mask clips note rows that fall below the panel's bottom edge.
            _notesRoot = new GameObject("Notes",
                typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            _notesRoot.SetParent(_field, false);
            UiBuilder.Stretch(_notesRoot);

            _lines = new Image[KhoomeiChart.Lanes];
            _keys = new TextMeshProUGUI[KhoomeiChart.Lanes];

            for (int lane = 0; lane < KhoomeiChart.Lanes; lane++)
            {
                var x = FramePad + lane * LaneWidth;

                var line = new GameObject("Line" + lane,
                    typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                line.SetParent(_field, false);
                line.anchorMin = line.anchorMax = line.pivot = new Vector2(0f, 0f);
                line.sizeDelta = new Vector2(LaneWidth - 8f, 4f);
                // Sits 54 px from the bottom and is inset 4 px on each side of its lane, giving 82
                // px of width.
                line.anchoredPosition = new Vector2(x + 4f, 54f);
                _lines[lane] = line.GetComponent<Image>();
                _lines[lane].raycastTarget = false;

                var key = UiBuilder
                    .Label(_field, "Key" + lane, 28f, TextAlignmentOptions.Center);
                key.text = KeyLabels[lane];
                key.fontStyle = FontStyles.Bold;
                var keyRect = key.rectTransform;
                keyRect.pivot = new Vector2(0f, 0f);
                keyRect.anchorMin = keyRect.anchorMax = new Vector2(0f, 0f);
                keyRect.sizeDelta = new Vector2(LaneWidth, 40f);
                keyRect.anchoredPosition = new Vector2(x, 4f);
                _keys[lane] = key;
            }

            _score = UiBuilder
                .Label(_field, "Score", 28f, TextAlignmentOptions.Center);
            var scoreRect = _score.rectTransform;
            scoreRect.pivot = new Vector2(0.5f, 0f);
            scoreRect.anchorMin = scoreRect.anchorMax = new Vector2(0.5f, 0f);
            scoreRect.sizeDelta = new Vector2(width, 44f);
            // Bottom edge at 484 + 6 = 490 px, just above the top of the panel.
            scoreRect.anchoredPosition = new Vector2(0f, height + 6f);
            _score.fontStyle = FontStyles.Bold;

            _judgeLabel = UiBuilder.OverlayLabel(
                _field, "Judge", 26f * 1.3f, TextAlignmentOptions.Center);
            _judgeLabel.color = UiTheme.Accent;
            var judgeRect = _judgeLabel.rectTransform;
            judgeRect.pivot = new Vector2(0.5f, 0.5f);
            judgeRect.anchorMin = judgeRect.anchorMax = new Vector2(0.5f, 0.5f);
            judgeRect.sizeDelta = new Vector2(width, 48f);
            // Anchored at the field's centre, 242 px up, so 224 − 242 = −18 puts its centre 224 px
            // above the bottom edge.
            judgeRect.anchoredPosition = new Vector2(
                0f, 224f - height * 0.5f);

            // Stays hidden until RefreshView activates it on an active frame.
            _field.gameObject.SetActive(false);
        }

        /// <summary>
        /// Grows the pool until the index exists and never shrinks it. Each new row starts
        /// inactive, and the caller activates only the rows it places.
        /// </summary>
        private RectTransform NoteAt(int index)
        {
            while (_notes.Count <= index)
            {
                var note = new GameObject($"Note{_notes.Count}",
                    typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
                note.SetParent(_notesRoot, false);
                note.pivot = new Vector2(0f, 0.5f);
                note.anchorMin = note.anchorMax = new Vector2(0f, 0f);
                // 74 px wide. RefreshView shifts it 8 px into its lane so it is centred in the 90
                // px lane.
                note.sizeDelta = new Vector2(LaneWidth - 16f, NoteHeight);

                var image = note.GetComponent<Image>();
                image.sprite = UiSkin.ButtonPressed;
                image.type = Image.Type.Sliced;
                image.raycastTarget = false;
                note.gameObject.SetActive(false);
                _notes.Add(note);
            }

            return _notes[index];
        }

        private void RefreshView()
        {
            if (!Active)
            {
                if (_field != null && _field.gameObject.activeSelf)
                {
                    _field.gameObject.SetActive(false);
                }

                return;
            }

            if (_field == null)
            {
                Build();
            }

            // Build leaves the field inactive, so it is switched on every active frame.
            _field.gameObject.SetActive(true);
            float songTime = _activity.SongTime;

            int visible = 0;
            foreach (var note in _activity.Chart)
            {
                // Example: a note at 10.0 with the song at 9.2 gives 0.8 s to the line, a fraction
                // of 0.5 and y = 56 + 210 = 266 px. At 0 s it sits at 56, level with the line.
                float timeToLine = note.Time - songTime;
                if (timeToLine < -0.2f)
                {
                    // Notes up to 0.2 s late stay visible. At −0.2 s, y = 56 − 52.5 = 3.5 px, near
                    // the mask's bottom.
                    continue; // Too far past the line to show.
                }

                if (timeToLine > FallSeconds)
                {
                    break; // Chart is time-ordered; nothing later is visible.
                }

                if (visible >= MaxNotes)
                {
                    break;
                }

                // Rows are reused in order each frame, so a row index does not stay tied to a
                // particular note.
                var rect = NoteAt(visible++);
                rect.gameObject.SetActive(true);

                // Falling *towards* the line: sits on it exactly when timeToLine hits 0.
                float fraction = timeToLine / FallSeconds;
                rect.anchoredPosition = new Vector2(
                    FramePad + note.Lane * LaneWidth + 8f,
                    BelowLine + fraction * FieldHeight);
            }

            // Hides pooled rows left over from frames that showed more notes than this one.
            for (int i = visible; i < _notes.Count; i++)
            {
                if (_notes[i].gameObject.activeSelf)
                {
                    _notes[i].gameObject.SetActive(false);
                }
            }

            for (int lane = 0; lane < KhoomeiChart.Lanes; lane++)
            {
                bool pressed = Time.unscaledTime < _laneFlash[lane];
                _keys[lane].color = pressed ? UiTheme.Accent : UiTheme.TextDim;
                _lines[lane].color = pressed
                    ? UiTheme.Accent
                    : new Color(UiTheme.TextDim.r, UiTheme.TextDim.g, UiTheme.TextDim.b, 0.8f);
            }

            // While the song time is negative, shows a countdown rounded up, e.g. −2.3 s shows 3.
            // After that it shows the score the server last sent.
            var score = songTime < 0f
                ? Loc.T("khoomei.get_ready", Mathf.CeilToInt(-songTime))
                : Loc.T("khoomei.score", _activity.LocalScore);
            // Assigns only on change, so identical text is not set again every frame.
            if (_score.text != score)
            {
                _score.text = score;
            }

            // True only within half a second of the last verdict. Before any press, the label
            // stays hidden.
            bool showing = _judge != null && Time.unscaledTime < _judgeUntil;
            if (showing && _judgeLabel.text != _judge)
            {
                _judgeLabel.text = _judge;
            }

            if (_judgeLabel.gameObject.activeSelf != showing)
            {
                _judgeLabel.gameObject.SetActive(showing);
            }
        }
    }
}
