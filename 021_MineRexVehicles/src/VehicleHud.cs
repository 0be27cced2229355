/*
 * Shows seat overlay labels while the local player occupies a seat of the vehicle, building them
 * once on the first seated frame under the shared HUD canvas. On each seat change it shows the
 * vehicle name for three seconds and a help hint for ten; a change in the radio's wave label shows
 * the station for three seconds. Speed appears only in seat 0, and a drift line appears when the
 * vehicle's config enables drift. Leaving the seat or disabling the component hides everything,
 * and destruction removes the labels from the canvas.
 */
using UnityEngine;
using TMPro;
using MineRex.UiKit;
namespace MineRex.Vehicles
{
    /// <summary>Seat overlay: vehicle name, help hint, speed, radio station and drift score.</summary>
    public sealed class VehicleHud : MonoBehaviour
    {
        /// <summary>
        /// Sort orders within the corner stacks.
        /// </summary>
        public const int HelpOrder = 20, NameOrder = 20, SpeedOrder = 10;
        const float HelpSeconds = 10f, NameSeconds = 3f, StationSeconds = 3f, HelpWidth = 340f, StationFromTop = 0.06f, StationWidth = 900f;
        [SerializeField] Vehicle _vehicle;
        CarRadio _radio;
        TextMeshProUGUI _drift;
        UiHint _help;
        TextMeshProUGUI _name, _speed, _station;
        /// <summary>
        /// -1 means hidden; any change makes Update re-show the name and help.
        /// </summary>
        int _shownSeat = -1;
        /// <summary>
        /// -1 forces the speed text to be rebuilt on the next driver frame.
        /// </summary>
        int _shownSpeed = -1;
        string _shownWave;
        float _nameUntil, _stationUntil;
        public void Configure(Vehicle vehicle) => _vehicle = vehicle;
        public bool IsShown => _speed != null && (_speed.gameObject.activeSelf || _name.gameObject.activeSelf || _help.IsShown);
        public UiHint Help => _help;
        public string DriftText => _drift != null && _drift.gameObject.activeSelf ? _drift.text : string.Empty;
        public string SpeedText => _speed != null && _speed.gameObject.activeSelf ? _speed.text : string.Empty;
        void Update()
        {
            int seat = _vehicle != null ? _vehicle.LocalSeat : -1;
            if (seat == -1) { Hide(); return; }
            if (_speed == null) Build();
            // Looked up each frame until a CarRadio is found; `is null` compares only the
            // reference.
            if (_radio is null) _radio = GetComponent<CarRadio>();
            float now = Time.unscaledTime;
            if (seat != _shownSeat)
            {
                _shownSeat = seat;
                // When the radio is silent the current label is stored as already shown, so no
                // station popup appears; when it plays, null makes the check below show the
                // station.
                _shownWave = _radio != null && !_radio.IsPlaying ? _radio.WaveLabel : null;
                _nameUntil = now + NameSeconds;
                SetText(_name, _vehicle.DisplayName);
                // Seat 0 is the driver.
                string text = seat == 0 ? Core.Loc.T("vehicle.hud.driver_help") : Core.Loc.T("vehicle.hud.passenger");
                if (_radio != null) text += " · " + Core.Loc.T("vehicle.hud.radio_help");
                _help.Show(UiHint.AsList(text), HelpSeconds);
            }
            string wave = _radio != null ? _radio.WaveLabel : null;
            if (wave != _shownWave) { _shownWave = wave; _stationUntil = now + StationSeconds; SetText(_station, wave); }
            _name.gameObject.SetActive(now < _nameUntil);
            // An empty or null label keeps the station hidden even inside its window.
            _station.gameObject.SetActive(now < _stationUntil && !string.IsNullOrEmpty(_shownWave));
            bool driver = seat == 0;
            if (_vehicle.Config.DriftEnabled)
            {
                // Built lazily with order 5 in the top-right stack, only for vehicles that use
                // drift.
                if (_drift == null)
                {
                    UiCanvas canvas = UiCanvas.GetOrCreate();
                    _drift = UiBuilder.OverlayLabel(canvas.Layer(UiLayer.Hud), "DriftScore", 28f, TextAlignmentOptions.BottomRight);
                    canvas.Corner(UiCorner.TopRight).Add(_drift.rectTransform, 5);
                }
                _drift.gameObject.SetActive(true);
                SetText(_drift, Core.Loc.T("vehicle.drift.score", _vehicle.DriftPoints,
                    _vehicle.DriftMultiplier, _vehicle.DriftPersonalBest, _vehicle.DriftRecord,
                    string.IsNullOrEmpty(_vehicle.DriftLeader) ? "—" : _vehicle.DriftLeader));
            }
            _speed.gameObject.SetActive(driver);
            if (driver)
            {
                // Metres per second times 3.6 gives km/h, absolute so reversing reads positive;
                // 12.5 shows as 45.
                int kph = Mathf.RoundToInt(Mathf.Abs(_vehicle.ForwardSpeed) * 3.6f);
                // The text is rebuilt only when the rounded value changes.
                if (kph != _shownSpeed)
                {
                    _shownSpeed = kph;
                    _speed.text = Core.Loc.T("vehicle.hud.speed", "<size=160%>" + kph.ToString() + "</size>");
                }
            }
        }
        void OnDisable() => Hide();
        void OnDestroy()
        {
            // The labels live under the shared canvas, not this object, so they must be destroyed
            // here.
            foreach (Component component in new Component[] { _help, _name, _speed, _station, _drift })
                if (component != null) Destroy(component.gameObject);
        }
        void Build()
        {
            UiCanvas canvas = UiCanvas.GetOrCreate();
            RectTransform safe = canvas.Layer(UiLayer.Hud);
            _help = UiBuilder.Hint(safe, "VehicleHelp", HelpWidth);
            canvas.Corner(UiCorner.TopLeft).Add((RectTransform)_help.transform, HelpOrder);
            UiCornerStack topRight = canvas.Corner(UiCorner.TopRight);
            _name = UiBuilder.OverlayLabel(safe, "VehicleName", 44f, TextAlignmentOptions.BottomRight);
            _name.fontStyle = FontStyles.Bold | FontStyles.Italic;
            topRight.Add(_name.rectTransform, NameOrder);
            _speed = UiBuilder.OverlayLabel(safe, "VehicleSpeed", 28f, TextAlignmentOptions.BottomRight);
            topRight.Add(_speed.rectTransform, SpeedOrder);
            _station = UiBuilder.OverlayLabel(safe, "RadioStation", 40f, TextAlignmentOptions.Center);
            _station.color = Core.UiTheme.Accent;
            UiBuilder.AnchorFromTop(_station.rectTransform, StationWidth, StationFromTop);
            _station.rectTransform.sizeDelta = new Vector2(StationWidth, 56f);
        }
        void Hide()
        {
            // Nothing to do if the labels were never built or are already hidden.
            if (_speed == null || _shownSeat == -1) return;
            _shownSeat = -1;
            _shownSpeed = -1;
            _help.Hide();
            _name.gameObject.SetActive(false);
            _speed.gameObject.SetActive(false);
            _station.gameObject.SetActive(false);
            if (_drift != null) _drift.gameObject.SetActive(false);
        }
        static void SetText(TextMeshProUGUI label, string text)
        {
            // Skips assigning identical text.
            if (label.text != text) label.text = text;
        }
    }
}
