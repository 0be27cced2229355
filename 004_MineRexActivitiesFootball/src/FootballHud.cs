/*
 * Shows the football HUD to the local player and turns mouse input into kick and pass requests,
 * but only while that player is a participant in a running, network-spawned activity. Each frame,
 * Update first calls RefreshView, which builds the widgets on the first active frame and then
 * draws the score, the team and key hint, a charge bar and a timed goal banner. After that it
 * reads the mouse: a right press passes, a left press stores a start time and a left release kicks
 * with the charge held so far. The input code and the view share _chargeStart, where -1 means no
 * charge. The activity's Goal event sets the banner text and its expiry time. The subscription
 * follows the enabled state and Configure, and while enabled the component registers itself as the
 * primary action override.
 */
using MineRex.Core;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineRex.Activities.Football
{
    public sealed class FootballHud : MonoBehaviour, IPrimaryActionOverride
    {
        private const float Width = 460f;
        private const float ChargeWidth = 240f;
        private const float GoalFontSize = 64f;
        /// <summary>
        /// Seconds of holding the left button needed for full charge; a 0.4 s hold gives 0.5.
        /// </summary>
        private const float FullChargeSeconds = 0.8f;
        /// <summary>
        /// Sort keys given to the top-centre corner stack for the score, hint and charge widgets.
        /// </summary>
        private const int ScoreOrder = 8;
        private const int YouOrder = 6;
        private const int ChargeOrder = 4;

        /// <summary>
        /// How long the goal banner stays up, in unscaled seconds.
        /// </summary>
        private const float GoalSeconds = 3f;

        [SerializeField] private FootballActivity _activity;
        [SerializeField] private ActivityRunner _runner;

        /// <summary>
        /// -1 means no charge is in progress; any value of 0 or more is the unscaled time the left
        /// button went down.
        /// </summary>
        private float _chargeStart = -1f;
        private string _goalText;
        /// <summary>
        /// Unscaled time after which the goal banner is hidden.
        /// </summary>
        private float _goalUntil;

        private UiHint _score;
        private UiHint _you;
        private UiBar _charge;
        private UiBanner _goal;

        /// <summary>
        /// These read back what is on screen; they return empty or false while a widget is hidden
        /// or not yet built.
        /// </summary>
        public string ScoreText => _score != null && _score.IsShown ? _score.Text : string.Empty;
        public string GoalBannerText => _goal != null && _goal.IsShown ? _goal.Text : string.Empty;
        public bool IsChargeShown => _charge != null && _charge.gameObject.activeSelf;

        /// <summary>
        /// The format takes the red name, red score, blue score and blue name, in that order.
        /// </summary>
        public static string ScoreLine(int red, int blue) =>
            Loc.T("football.hud.score", Loc.T("football.team.red"), red, blue, Loc.T("football.team.blue"));

        /// <summary>
        /// OnEnable subscribes only while enabled, so the handler is moved between activities only
        /// in that state; this avoids a doubled or orphaned Goal handler.
        /// </summary>
        public void Configure(FootballActivity activity, ActivityRunner runner)
        {
            if (isActiveAndEnabled && _activity != null)
            {
                _activity.Goal -= OnGoal;
            }

            _activity = activity;
            _runner = runner;

            if (isActiveAndEnabled && _activity != null)
            {
                _activity.Goal += OnGoal;
            }
        }

        public bool CapturesPrimaryAction => Active;

        private void OnEnable()
        {
            ServiceLocator.Register<IPrimaryActionOverride>(this);

            if (_activity != null)
            {
                _activity.Goal += OnGoal;
            }
        }

        private void OnDisable()
        {
            // Unregisters only if the registered override is still this instance, so an override
            // registered later is left in place.
            if (ServiceLocator.TryGet<IPrimaryActionOverride>(out IPrimaryActionOverride current) && ReferenceEquals(current, this))
            {
                ServiceLocator.Unregister<IPrimaryActionOverride>();
            }

            if (_activity != null)
            {
                _activity.Goal -= OnGoal;
            }

            HideAll();
        }

        private void OnDestroy()
        {
            // Destroys the widget objects made in BuildView; widgets that were never built are
            // null and are skipped.
            foreach (Component c in new Component[] { _score, _you, _charge, _goal })
            {
                if (c != null)
                {
                    Destroy(c.gameObject);
                }
            }
        }

        /// <summary>
        /// All five conditions must hold; otherwise the HUD hides itself and ignores input.
        /// </summary>
        private bool Active => _activity != null && _runner != null && _runner.IsNetworkSpawned && _runner.IsLocalParticipant && _runner.State == ActivityState.Running;

        private void OnGoal(int team, string scorer, int red, int blue)
        {
            // Team 0 is red and any other value is blue.
            string side = team == 0 ? Loc.T("football.team.red") : Loc.T("football.team.blue");
            // An empty scorer name falls back to the generic goal text.
            _goalText = scorer.Length > 0 ? Loc.T("football.hud.goal_by", side, scorer) : Loc.T("football.hud.goal", side);
            // Unscaled time keeps the banner up for three real seconds whatever the time scale is.
            _goalUntil = Time.unscaledTime + GoalSeconds;
        }

        private void Update()
        {
            RefreshView();

            Mouse mouse = Mouse.current;

            // Any charge is cancelled here, so a press made while inactive or while UI has focus
            // can't end in a kick later.
            if (!Active || mouse == null || UiInputFocus.IsBlocking())
            {
                _chargeStart = -1f;

                return;
            }

            // A right press takes priority over the left button in the same frame and drops any
            // charge in progress.
            if (mouse.rightButton.wasPressedThisFrame)
            {
                _chargeStart = -1f;
                _activity.RequestPass(Camera.main != null ? Camera.main.transform.forward : transform.forward);

                return;
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                _chargeStart = Time.unscaledTime;
            }

            // A release counts only if a press started a charge while active; a release after a
            // reset does nothing.
            if (mouse.leftButton.wasReleasedThisFrame && _chargeStart >= 0f)
            {
                // A 1.2 s hold gives 1.5, which is clamped to 1.
                float charge = Mathf.Clamp01((Time.unscaledTime - _chargeStart) / FullChargeSeconds);
                _chargeStart = -1f;

                Camera camera = Camera.main;
                Vector3 aim = camera != null ? camera.transform.forward : transform.forward;
                // The aim is flattened so that looking up or down does not tilt the kick
                // direction.
                aim.y = 0f;

                _activity.RequestKick(aim, charge);
            }
        }

        private void HideAll()
        {
            if (_score != null)
            {
                _score.Hide();
            }

            if (_you != null)
            {
                _you.Hide();
            }

            if (_charge != null)
            {
                _charge.gameObject.SetActive(false);
            }

            if (_goal != null)
            {
                _goal.Hide();
            }
        }

        /// <summary>
        /// Runs once; the score, hint and charge bar go into the top-centre stack by order, while
        /// the goal banner stays outside it.
        /// </summary>
        private void BuildView()
        {
            UiCanvas canvas = UiCanvas.GetOrCreate();
            RectTransform layer = canvas.Layer(UiLayer.Hud);
            UiCornerStack corner = canvas.Corner(UiCorner.TopCenter);

            _score = UiBuilder.Hint(layer, "FootballScore", Width);
            _score.Center();
            _score.SetStyle(35.2f, true);
            corner.Add(_score.transform as RectTransform, ScoreOrder);

            _you = UiBuilder.Hint(layer, "FootballYou", Width);
            _you.Center();
            corner.Add(_you.transform as RectTransform, YouOrder);

            _charge = UiBuilder.Bar(layer, "FootballCharge", ChargeWidth, 26f);
            corner.Add(_charge.transform as RectTransform, ChargeOrder);

            _charge.gameObject.SetActive(false);

            _goal = UiBuilder.Banner(layer, "FootballGoal", GoalFontSize, 0.7f);
        }

        private void RefreshView()
        {
            if (!Active)
            {
                HideAll();

                return;
            }

            // A null _score marks that the view has not been built yet.
            if (_score == null)
            {
                BuildView();
            }

            _score.Show(ScoreLine(_activity.ScoreRed, _activity.ScoreBlue), 0f);

            int team = _activity.TeamOf(_runner.LocalClientId);
            string side = team == 0 ? Loc.T("football.team.red") : Loc.T("football.team.blue");

            _you.Show(Loc.T("football.hud.you", side) + "\n" + Loc.T("football.hud.keys"), 0f);

            bool charging = _chargeStart >= 0f;

            // The bar is toggled only when its state changes, not on every frame.
            if (_charge.gameObject.activeSelf != charging)
            {
                _charge.gameObject.SetActive(charging);
            }

            if (charging)
            {
                float charge = Mathf.Clamp01((Time.unscaledTime - _chargeStart) / FullChargeSeconds);
                // The colour runs from yellow at no charge to red at full charge.
                _charge.Set(charge, Color.Lerp(Color.yellow, Color.red, charge), string.Empty);
            }

            // The banner shows only before its expiry and only after at least one goal has set its
            // text.
            if (Time.unscaledTime < _goalUntil && !string.IsNullOrEmpty(_goalText))
            {
                _goal.Show(_goalText, new Color(1f, 0.85f, 0.2f));
            }
            else
            {
                _goal.Hide();
            }
        }
    }
}
