/*
 * Guides a first-time player through a tutorial while they are in a world scene and hints are
 * enabled. Each frame it feeds an OnboardingFlow the horizontal distance walked, the distance to
 * the activity house and whether that house's menu is open. It then shows the current step's text
 * in a top-center HUD hint. When any precondition fails, the flow is discarded and the hint
 * hidden, so progress restarts from the Move step. Reaching Done marks onboarding complete in the
 * settings and saves them.
 */
using MineRex.Core;
using MineRex.Player;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.UI
{
    /// <summary>
    /// First-run guidance. The flow is pure logic; this adapter only samples the
    /// world and renders the current instruction. A half-finished tutorial is
    /// intentionally not persisted: only completion is saved.
    /// </summary>
    public sealed class OnboardingHints : MonoBehaviour
    {
        public bool IsHintShown => _hint != null && _hint.IsShown;
        /// <summary>
        /// Empty rather than stale text whenever no hint is visible.
        /// </summary>
        public string HintText => _hint != null && _hint.IsShown ? _hint.Text : string.Empty;

        /// <summary>
        /// Seconds between searches for the activity house while none has been found.
        /// </summary>
        const float FindHouseEvery = 2f;
        /// <summary>
        /// A frame step of this many metres or more is not counted as walking. For example, 0.2 m
        /// is added, but a 10 m jump from a respawn is dropped.
        /// </summary>
        const float TeleportMeters = 6f;
        const float HintWidth = 560f;
        /// <summary>
        /// Sort order of this hint among the items in the top-center HUD corner.
        /// </summary>
        public const int HintOrder = 100;

        OnboardingFlow _flow;
        PlayerInputReader _player;
        PlayerSeat _seat;
        Vector3 _lastPosition;
        bool _hasLast;
        ActivityHouseMenu _house;
        float _nextFind;
        UiHint _hint;

        static bool InWorld => SceneManager.GetActiveScene().name == "World"
                               || SceneManager.GetActiveScene().name == "WorldNew";

        void Update()
        {
            var settings = SettingsService.CurrentOrNull();
            if (settings == null || !settings.ShowHints || settings.OnboardingDone
                || !InWorld || !ServiceLocator.TryGet<PlayerInputReader>(out var player) || player == null)
            {
                _flow = null;
                _player = null;
                _hasLast = false;
                HideHint();
                return;
            }

            // A different player object (a new reference) also restarts the flow and clears the
            // cached seat.
            if (_flow == null || player != _player)
            {
                // Restart when the local body disappears/reappears across scene work.
                _player = player;
                _seat = null;
                _flow = new OnboardingFlow(OnboardingStep.Move);
                _hasLast = false;
            }

            var position = _player.transform.position;
            if (_hasLast)
            {
                // Vertical movement is ignored, so jumping or falling adds no walked distance.
                var delta = Vector3.Distance(new Vector3(position.x, 0, position.z),
                    new Vector3(_lastPosition.x, 0, _lastPosition.z));
                // Normal walking is incremental; remote teleports and spawns are
                // ignored instead of counting as learned movement.
                if (delta < TeleportMeters) _flow.AddWalked(delta);
            }
            _lastPosition = position;
            _hasLast = true;

            // The scene search runs at most every two seconds and stops once a house is found.
            if (_house == null && Time.unscaledTime >= _nextFind)
            {
                _nextFind = Time.unscaledTime + FindHouseEvery;
                _house = Object.FindAnyObjectByType<ActivityHouseMenu>();
            }
            // A distance of -1 tells the flow that no house is known.
            var distance = _house != null ? Vector3.Distance(position, _house.transform.position) : -1f;
            _flow.Tick(distance, _house != null && _house.IsOpen, Time.unscaledTime);
            if (_flow.Step == OnboardingStep.Done)
            {
                // Once saved, OnboardingDone makes the early-exit branch above hide the hint from
                // the next frame on. Clearing the flow makes RefreshHint hide it in this frame
                // too.
                settings.OnboardingDone = true;
                SettingsService.GetOrCreate().Save();
                _flow = null;
            }
            RefreshHint();
        }

        void OnDisable() => HideHint();

        void OnDestroy()
        {
            if (_hint != null) Destroy(_hint.gameObject);
        }

        void HideHint()
        {
            if (_hint != null && _hint.IsShown) _hint.Hide();
        }

        void RefreshHint()
        {
            if (_flow == null || _player == null) { HideHint(); return; }
            // The seat is looked up once per player and reset whenever the flow restarts.
            if (_seat == null) _seat = _player.GetComponent<PlayerSeat>();
            // Hide the hint while the player is seated.
            if (_seat != null && _seat.IsSeated) { HideHint(); return; }
            var text = TextFor(_flow.Step);
            // An empty text, such as FindHouse before a house has been found, hides the hint
            // instead of showing a blank box.
            if (string.IsNullOrEmpty(text)) { HideHint(); return; }
            // The hint is created on first use and added to the top-center corner at HintOrder.
            if (_hint == null)
            {
                var canvas = UiCanvas.GetOrCreate();
                _hint = UiBuilder.Hint(canvas.Layer(UiLayer.Hud), "OnboardingHint", HintWidth);
                canvas.Corner(UiCorner.TopCenter).Add((RectTransform)_hint.transform, HintOrder);
            }
            _hint.Show(text, 0f);
        }

        string TextFor(OnboardingStep step)
        {
            switch (step)
            {
                case OnboardingStep.Move:
                    return Loc.T("onboarding.move");
                case OnboardingStep.FindHouse:
                    if (_house == null) return string.Empty;
                    var camera = Camera.main;
                    // Without a main camera, the player's own facing is used for the direction
                    // word.
                    var forward = camera != null ? camera.transform.forward : _player.transform.forward;
                    // The spoken distance is rounded to whole metres, so 12.6 m reads as 13.
                    var distance = Mathf.RoundToInt(Vector3.Distance(_player.transform.position, _house.transform.position));
                    var direction = OnboardingFlow.Direction(_player.transform.position, forward, _house.transform.position);
                    return Loc.T("onboarding.find", Loc.T("onboarding.dir." + direction), distance);
                case OnboardingStep.OpenMenu:
                    return Loc.T("onboarding.menu");
                case OnboardingStep.Tips:
                    return Loc.T("onboarding.tips");
                default:
                    return string.Empty;
            }
        }
    }
}
