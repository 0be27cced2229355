/*
 * Builds and runs a modal settings window that edits a cloned draft of the current settings and
 * shows one tab at a time in a scrolling body. Open clones the settings, collects resolutions,
 * takes input focus, builds the frame on first use and selects the first tab. Each tab rebuild
 * destroys the body's rows and recreates them from _draft through AddChoice, AddSwitch and
 * AddSlider, whose callbacks write straight into the draft. Apply hands the draft to the settings
 * service, while Cancel first reloads the saved key bindings onto the live input actions, which
 * rebinding and the key-defaults button change directly. A second component sweeps fonts once per
 * second and keeps the IMGUI skin on the UI font.
 */
using System;
using System.Collections.Generic;
using MineRex.Core;
using MineRex.Networking;
using MineRex.Player;
using MineRex.UiKit;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>Settings window with graphics, audio, controls and other tabs.</summary>
    public sealed class SettingsWindow : MonoBehaviour
    {
        /// <summary>
        /// Used as the window object's name, so other code can find the panel by this constant.
        /// </summary>
        public const string PanelName = "SettingsPanel";
        const float WindowWidth = 900f;
        const float BodyHeight = 500f;
        const float RowHeight = 48f;
        const float ArrowWidth = 64f;
        const float KeyButtonWidth = 320f;
        const float PlayerNameWidth = 200f;

        /// <summary>
        /// Working copy that every row reads and writes; it is null until Open runs, and
        /// ResetDefaults swaps it for a fresh instance.
        /// </summary>
        GameSettings _draft;
        /// <summary>
        /// Kept in 0..3 by SelectTab; RebuildTab sends any value above 2 to the Other tab.
        /// </summary>
        int _tab;
        /// <summary>
        /// Label of the key entry that is waiting for input, so its button shows the waiting text;
        /// Close and OnRebound clear it.
        /// </summary>
        string _rebindingLabel;
        /// <summary>
        /// Distinct width/height pairs, refreshed on each Open; entry i appears as option i + 1 in
        /// the resolution choice, after the native option.
        /// </summary>
        List<(int, int)> _resolutions;
        RectTransform _backdrop;
        RectTransform _window;
        RectTransform _content;
        /// <summary>
        /// Set by callbacks that need a new layout; Update consumes it on the next frame instead of
        /// rebuilding inside the callback.
        /// </summary>
        bool _rebuildRequested;

        /// <summary>
        /// Builds a new array of localized names on every access; its length sets both the tab
        /// count in Build and the clamp in SelectTab.
        /// </summary>
        static string[] TabNames => new[]
        {
            Loc.T("settings.tab.graphics"),
            Loc.T("settings.tab.audio"),
            Loc.T("settings.tab.controls"),
            Loc.T("settings.tab.other"),
        };

        public bool IsOpen { get; private set; }
        public int Tab => _tab;
        public GameSettings Draft => _draft;

        public void Open()
        {
            // Cloning keeps all edits off the live settings until Apply passes the draft back.
            _draft = SettingsService.GetOrCreate().Current.Clone();
            _resolutions = CollectResolutions();
            IsOpen = true;
            // Focus taken here is given back in Close, so every Open path must end in Close.
            UiInputFocus.GetOrCreate().Acquire(this);
            // The frame is built only once; later opens reuse it and only rebuild the body.
            if (_window == null) Build();
            _backdrop.gameObject.SetActive(true);
            _window.gameObject.SetActive(true);
            // The window always opens on the graphics tab, and this call also fills the body from
            // the fresh draft.
            SelectTab(0);
        }

        public void Cancel()
        {
            // Key rebinding acts on the live actions, so cancelling must reload the saved
            // overrides before the draft is dropped.
            RestoreSavedBindings();
            Close();
        }

        public void Close()
        {
            // Any pending key capture is stopped first, so a key press after closing cannot still
            // reach the rebinder.
            _rebinder.Cancel();
            _rebindingLabel = null;
            IsOpen = false;
            // The null checks let Close run even when Build never did, for example from OnDisable.
            if (_backdrop != null) _backdrop.gameObject.SetActive(false);
            if (_window != null) _window.gameObject.SetActive(false);
            UiInputFocus.GetOrCreate().Release(this);
        }

        public void SelectTab(int tab)
        {
            // Out-of-range requests snap to the nearest tab: SelectTab(7) selects tab 3 and
            // SelectTab(-2) selects tab 0.
            _tab = Mathf.Clamp(tab, 0, TabNames.Length - 1);
            for (int i = 0; i < _tabButtons.Count; i++)
            {
                // Highlights only the button whose index matches the selected tab.
                UiBuilder.Primary(_tabButtons[i], i == _tab);
            }
            RebuildTab();
        }

        public void Apply()
        {
            SettingsService.GetOrCreate().Apply(_draft);
            Close();
        }

        void OnDisable()
        {
            // Closing on disable gives input focus back when the component goes away while the
            // window is open.
            if (IsOpen) Close();
        }

        void OnDestroy()
        {
            _rebinder.Dispose();
            // The backdrop and window hang under the shared canvas, not under this object, so they
            // are destroyed by hand.
            if (_backdrop != null) Destroy(_backdrop.gameObject);
            if (_window != null) Destroy(_window.gameObject);
        }

        void Update()
        {
            if (!_rebuildRequested) return;
            _rebuildRequested = false;
            // A request that arrives after the window has closed is dropped rather than rebuilding
            // a hidden body.
            if (IsOpen) RebuildTab();
        }

        void Build()
        {
            var canvas = UiCanvas.GetOrCreate();
            _backdrop = new GameObject("SettingsBackdrop", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            // The backdrop is added to the windows layer before the window, so the window is the
            // later sibling and draws on top of the dim layer.
            _backdrop.SetParent(canvas.Layer(UiLayer.Windows), false);
            UiBuilder.Stretch(_backdrop);
            _backdrop.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.72f);

            _window = UiBuilder.Panel(canvas.Layer(UiLayer.Windows), PanelName);
            _window.GetComponent<Image>().sprite = UiSkin.Card;
            UiBuilder.AnchorCenter(_window, WindowWidth);
            var layout = _window.GetComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(32, 32, 24, 22);
            layout.spacing = 14f;

            var title = UiBuilder.Label(_window, "Title", 32f);
            title.text = Loc.T("settings.title");
            title.fontStyle = TMPro.FontStyles.Bold;

            var tabs = UiBuilder.Row(_window, "Tabs");
            tabs.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            var tabNames = TabNames;
            _tabButtons.Clear();
            for (int i = 0; i < tabNames.Length; i++)
            {
                // A copy per iteration, so each tab button's lambda selects its own index rather
                // than the final loop value.
                int index = i;
                var button = UiBuilder.Button(tabs, "Tab" + i, tabNames[i], () => SelectTab(index));
                button.GetComponent<LayoutElement>().flexibleWidth = 1f;
                _tabButtons.Add(button);
            }

            // This scroll list body is the container that RebuildTab empties and refills.
            _content = UiBuilder.ScrollList(_window, "Body", BodyHeight, 10f);

            var footer = UiBuilder.Row(_window, "Footer");
            UiBuilder.Button(footer, "Defaults", Loc.T("common.defaults"), ResetDefaults)
                .GetComponent<LayoutElement>().preferredWidth = 260f;
            // The flexible spacer takes the free width, pushing Cancel and Apply to the right of
            // the footer.
            var spacer = new GameObject("Spacer", typeof(RectTransform)).GetComponent<RectTransform>();
            spacer.SetParent(footer, false);
            spacer.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            UiBuilder.Button(footer, "Cancel", Loc.T("common.cancel"), Cancel)
                .GetComponent<LayoutElement>().preferredWidth = 200f;
            var apply = UiBuilder.Button(footer, "Apply", Loc.T("common.apply"), Apply);
            apply.GetComponent<LayoutElement>().preferredWidth = 240f;
            UiBuilder.Primary(apply, true);
        }

        void ResetDefaults()
        {
            // Only the draft is reset; nothing reaches the live settings unless Apply is pressed.
            _draft = new GameSettings();
            RebuildTab();
        }

        void RebuildTab()
        {
            if (_content == null || _draft == null) return;
            // Children are removed back to front and detached before Destroy, because Destroy only
            // takes effect at the end of the frame; detaching drops them from the layout and from
            // childCount before the new rows are added.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                var child = _content.GetChild(i);
                child.gameObject.SetActive(false);
                child.SetParent(null, false);
                Destroy(child.gameObject);
            }
            switch (_tab)
            {
                case 0: BuildGraphics(); break;
                case 1: BuildAudio(); break;
                case 2: BuildControls(); break;
                default: BuildOther(); break;
            }
        }

        void BuildGraphics()
        {
            var qualities = QualitySettings.names;
            if (qualities.Length > 0)
            {
                // A negative stored level means "use the engine's current level", so -1 with the
                // engine at level 2 shows level 2.
                int currentQuality = _draft.QualityLevel < 0 ? QualitySettings.GetQualityLevel() : _draft.QualityLevel;
                AddChoice(Loc.T("settings.quality"), qualities,
                    Mathf.Clamp(currentQuality, 0, qualities.Length - 1), i => _draft.QualityLevel = i);
            }
            // Option 0 is native; with resolutions [(1280,720),(1920,1080)] and a draft of
            // 1920×1080, the loop selects option 2.
            var options = new string[_resolutions.Count + 1];
            options[0] = Loc.T("settings.resolution.native");
            int selectedResolution = 0;
            for (int i = 0; i < _resolutions.Count; i++)
            {
                options[i + 1] = $"{_resolutions[i].Item1}×{_resolutions[i].Item2}";
                if (_resolutions[i].Item1 == _draft.ResolutionWidth && _resolutions[i].Item2 == _draft.ResolutionHeight)
                {
                    selectedResolution = i + 1;
                }
            }
            AddChoice(Loc.T("settings.resolution"), options, selectedResolution, i =>
            {
                // Choosing native stores 0×0; other options map back through index i - 1 into
                // _resolutions.
                _draft.ResolutionWidth = i == 0 ? 0 : _resolutions[i - 1].Item1;
                _draft.ResolutionHeight = i == 0 ? 0 : _resolutions[i - 1].Item2;
            });
            AddSwitch(Loc.T("settings.fullscreen"), _draft.Fullscreen, v => _draft.Fullscreen = v);
            AddSwitch(Loc.T("settings.vsync"), _draft.VSync, v =>
            {
                _draft.VSync = v;
                // The FPS row's caption carries a vsync note, so the tab is rebuilt on the next
                // frame to refresh it.
                _rebuildRequested = true;
            });
            var fps = new string[SettingsRules.FpsOptions.Length];
            for (int i = 0; i < fps.Length; i++)
            {
                // Limits of zero or less are shown as unlimited.
                fps[i] = SettingsRules.FpsOptions[i] <= 0 ? Loc.T("settings.fps.unlimited") : SettingsRules.FpsOptions[i].ToString();
            }
            AddChoice(Loc.T("settings.fps") + (_draft.VSync ? " " + Loc.T("settings.fps.vsync_note") : string.Empty),
                fps, Mathf.Max(0, Array.IndexOf(SettingsRules.FpsOptions, _draft.FpsLimit)), i => _draft.FpsLimit = SettingsRules.FpsOptions[i]);
        }

        void BuildAudio()
        {
            // Each volume is edited on a 0..1 range and shown as a rounded percent.
            AddSlider(Loc.T("settings.volume.master"), _draft.MasterVolume, 0f, 1f, Percent, v => _draft.MasterVolume = v);
            AddSlider(Loc.T("settings.volume.effects"), _draft.EffectsVolume, 0f, 1f, Percent, v => _draft.EffectsVolume = v);
            AddSlider(Loc.T("settings.volume.ambient"), _draft.AmbientVolume, 0f, 1f, Percent, v => _draft.AmbientVolume = v);
            AddSlider(Loc.T("settings.volume.music"), _draft.MusicVolume, 0f, 1f, Percent, v => _draft.MusicVolume = v);
            AddSlider(Loc.T("settings.volume.cinema"), _draft.CinemaVolume, 0f, 1f, Percent, v => _draft.CinemaVolume = v);
            AddSlider(Loc.T("settings.volume.voice"), _draft.VoiceVolume, 0f, 1f, Percent, v => _draft.VoiceVolume = v);
            var modes = new[] { Loc.T("settings.voice.ptt"), Loc.T("settings.voice.activation"), Loc.T("settings.voice.off") };
            // The display order must match the VoiceMode values, since the choice index is cast
            // straight to the enum; AddChoice clamps an out-of-range stored mode.
            AddChoice(Loc.T("settings.voice.mode"), modes, (int)_draft.VoiceMode, i => _draft.VoiceMode = (VoiceMode)i);

            if (!ServiceLocator.TryGet<IVoiceService>(out _))
            {
                AddNote(Loc.T("voice.no_steam"));
            }
            // Per-player volume rows appear only with more than one player in the session, and the
            // local player is skipped.
            if (!ServiceLocator.TryGet<PlayerSession>(out var session) || session.Players.Count <= 1) return;
            AddNote(Loc.T("settings.voice.players"));
            var roster = VoiceRoster.GetOrCreate();
            foreach (var entry in session.Players)
            {
                if (entry.IsLocal) continue;
                AddPlayerVolume(roster, entry.ClientId, entry.Name);
            }
        }

        void BuildControls()
        {
            AddSlider(Loc.T("settings.sensitivity"), _draft.MouseSensitivity, 0.1f, 5f,
                v => v.ToString("0.00"), v => _draft.MouseSensitivity = v);
            AddSwitch(Loc.T("settings.invert_y"), _draft.InvertY, v => _draft.InvertY = v);
            AddSlider(Loc.T("settings.fov"), _draft.FieldOfView, 60f, 110f, v => Mathf.RoundToInt(v) + "°",
                v => _draft.FieldOfView = Mathf.Round(v));
            AddNote(Loc.T("settings.keys"));
            // Key rows need the live input reader's actions; without them the tab shows a note and
            // stops.
            if (!ServiceLocator.TryGet<PlayerInputReader>(out var reader) || reader.Actions == null)
            {
                AddNote(Loc.T("settings.keys.in_game_only"));
                return;
            }
            var entries = KeyRebinder.Entries(reader.Actions);
            foreach (var entry in entries)
            {
                // Copies the loop variable so each button's listener rebinds its own entry.
                var captured = entry;
                var row = UiBuilder.Row(_content, "Key_" + entry.Label);
                var caption = UiBuilder.Label(row, "Label", 22f);
                caption.text = Loc.T(entry.Label);
                caption.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
                // Only the entry whose label matches the pending rebind shows the waiting text.
                bool waiting = _rebinder.IsRebinding && _rebindingLabel == entry.Label;
                var button = UiBuilder.Button(row, "Rebind", waiting ? Loc.T("settings.keys.waiting") : entry.Current, null);
                button.GetComponent<LayoutElement>().preferredWidth = KeyButtonWidth;
                button.onClick.AddListener(() =>
                {
                    // Clicks are ignored while another rebind is pending; the label is set before
                    // Start so the rebuild below shows the waiting text.
                    if (_rebinder.IsRebinding) return;
                    _rebindingLabel = captured.Label;
                    _rebinder.Start(reader.Actions, captured, OnRebound);
                    RebuildTab();
                });
            }
            var defaults = UiBuilder.Button(_content, "KeysDefaults", Loc.T("settings.keys.defaults"), () =>
            {
                _rebinder.Cancel();
                reader.Actions.RemoveAllBindingOverrides();
                _draft.BindingOverrides = string.Empty;
                RebuildTab();
            });
            defaults.GetComponent<LayoutElement>().preferredWidth = 360f;
        }

        void BuildOther()
        {
            var languages = new[] { "Русский", "English" };
            // SettingsRules.Languages must use the same order as the display array; an unknown
            // stored language falls back to the first entry.
            int current = Mathf.Max(0, Array.IndexOf(SettingsRules.Languages, _draft.Language));
            AddChoice(Loc.T("settings.language"), languages, current, i => _draft.Language = SettingsRules.Languages[i]);
            AddSlider(Loc.T("settings.ui_scale"), _draft.UiScale, 0.75f, 1.5f, Percent,
                v => _draft.UiScale = Mathf.Round(v * 20f) / 20f);
            AddSwitch(Loc.T("settings.blood"), _draft.Blood, v => _draft.Blood = v);
            AddSwitch(Loc.T("settings.hints"), _draft.ShowHints, v => _draft.ShowHints = v);
            // The replay button shows only after onboarding; pressing it resets both flags in the
            // draft, and the rebuild then hides it.
            if (_draft.OnboardingDone)
            {
                var replay = UiBuilder.Button(_content, "Replay", Loc.T("settings.hints.replay"), () =>
                {
                    _draft.OnboardingDone = false;
                    _draft.ShowHints = true;
                    RebuildTab();
                });
                replay.GetComponent<LayoutElement>().preferredWidth = 420f;
            }
        }

        /// <summary>
        /// Reads the overrides from the live settings, not the draft, so bindings captured during
        /// this session are thrown away.
        /// </summary>
        static void RestoreSavedBindings()
        {
            if (!ServiceLocator.TryGet<PlayerInputReader>(out var reader) || reader.Actions == null) return;
            reader.Actions.RemoveAllBindingOverrides();
            var saved = SettingsService.GetOrCreate().Current.BindingOverrides;
            if (!string.IsNullOrEmpty(saved))
            {
                reader.Actions.LoadBindingOverridesFromJson(saved);
            }
        }

        void OnRebound(string json)
        {
            _rebindingLabel = null;
            // A null result keeps the previous overrides; the rebuild is deferred because this
            // runs from the rebinder's callback.
            if (json != null) _draft.BindingOverrides = json;
            _rebuildRequested = true;
        }

        TMPro.TextMeshProUGUI AddNote(string text)
        {
            var label = UiBuilder.Label(_content, "Note", 22f);
            label.text = text;
            label.color = UiTheme.TextDim;
            label.gameObject.AddComponent<LayoutElement>().minHeight = 30f;
            return label;
        }

        /// <summary>
        /// Adds a caption, then a row laid out as previous arrow, value box and next arrow; the box
        /// is parented between the two button calls because sibling order sets the horizontal
        /// order.
        /// </summary>
        void AddChoice(string title, string[] options, int selected, Action<int> onChange)
        {
            var caption = UiBuilder.Label(_content, "ChoiceTitle", 22f);
            caption.text = title;
            caption.gameObject.AddComponent<LayoutElement>().minHeight = 30f;
            var row = UiBuilder.Row(_content, "Choice");
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = true;
            row.gameObject.AddComponent<LayoutElement>().minHeight = RowHeight;
            // The clamp guards against stale stored indices; options must not be empty, or the
            // indexing below fails.
            int current = Mathf.Clamp(selected, 0, options.Length - 1);
            var box = new GameObject("Value", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            var panel = box.GetComponent<Image>();
            panel.sprite = UiSkin.HelpBox;
            panel.type = Image.Type.Sliced;
            var value = UiBuilder.Label(box, "Text", 22f, TMPro.TextAlignmentOptions.Center);
            value.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            value.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            UiBuilder.Stretch(value.rectTransform);
            value.rectTransform.offsetMin = new Vector2(10f, 4f);
            value.rectTransform.offsetMax = new Vector2(-10f, -4f);
            value.text = options[current];
            void Shift(int delta)
            {
                // Wraps in both directions despite C#'s negative remainder: with 3 options,
                // current 0 and delta -1, ((−1 % 3) + 3) % 3 gives 2.
                current = ((current + delta) % options.Length + options.Length) % options.Length;
                value.text = options[current];
                onChange(current);
            }
            var previous = UiBuilder.Button(row, "Prev", "<", () => Shift(-1));
            previous.GetComponent<LayoutElement>().preferredWidth = ArrowWidth;
            box.SetParent(row, false);
            box.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            var next = UiBuilder.Button(row, "Next", ">", () => Shift(1));
            next.GetComponent<LayoutElement>().preferredWidth = ArrowWidth;
        }

        void AddSwitch(string title, bool value, Action<bool> onChange)
        {
            // Off is index 0 and On index 1, so the bool maps straight onto the choice index.
            AddChoice(title, new[] { Loc.T("common.off"), Loc.T("common.on") }, value ? 1 : 0, i => onChange(i == 1));
        }

        void AddSlider(string title, float value, float min, float max, Func<float, string> format, Action<float> onChange)
        {
            var label = UiBuilder.Label(_content, "SliderTitle", 22f);
            // The caption shows the formatted value and is rewritten on each slider change before
            // the draft is updated.
            label.text = title + ": " + format(value);
            label.gameObject.AddComponent<LayoutElement>().minHeight = 30f;
            UiBuilder.Slider(_content, "Slider", min, max, value, v =>
            {
                label.text = title + ": " + format(v);
                onChange(v);
            });
        }

        void AddPlayerVolume(VoiceRoster roster, int clientId, string name)
        {
            // Row names carry the client id so rows for players with the same name stay apart.
            var row = UiBuilder.Row(_content, "Player_" + clientId);
            var label = UiBuilder.Label(row, "Name", 22f);
            label.text = name;
            label.gameObject.AddComponent<LayoutElement>().preferredWidth = PlayerNameWidth;
            // Player volume runs from 0 to 2, above the 0..1 range of the main volume sliders.
            var slider = UiBuilder.Slider(row, "Volume", 0f, 2f, roster.VolumeOf(clientId), v =>
            {
                // Slider moves are ignored while the player is muted, so the stored volume stays
                // as it was.
                if (!roster.IsMuted(clientId)) roster.SetVolume(clientId, v);
            });
            slider.gameObject.GetComponent<LayoutElement>().flexibleWidth = 1f;
            var mute = UiBuilder.Button(row, "Mute", Loc.T("settings.voice.mute"), null);
            mute.GetComponent<LayoutElement>().preferredWidth = 240f;
            UiBuilder.Primary(mute, roster.IsMuted(clientId));
            mute.onClick.AddListener(() =>
            {
                // Toggles mute from the roster's current state, not from a local copy, then
                // matches the button highlight to it.
                bool muted = !roster.IsMuted(clientId);
                roster.SetMuted(clientId, muted);
                UiBuilder.Primary(mute, muted);
            });
        }

        /// <summary>
        /// Formats a 0..1 value as a whole percent, for example 0.42 becomes "42%".
        /// </summary>
        static string Percent(float value) => Mathf.RoundToInt(value * 100f) + "%";

        static List<(int, int)> CollectResolutions()
        {
            var unique = new List<(int, int)>();
            // The screen may list the same size at several refresh rates; only the first of each
            // width/height pair is kept, in the order given.
            foreach (var resolution in Screen.resolutions)
            {
                var pair = (resolution.width, resolution.height);
                if (!unique.Contains(pair)) unique.Add(pair);
            }
            return unique;
        }
        /// <summary>
        /// Created with the component, so Close and OnDestroy can use it even before Build has run.
        /// </summary>
        readonly KeyRebinder _rebinder = new KeyRebinder();
        /// <summary>
        /// Filled by Build in tab order, so index i in this list is tab i for SelectTab's
        /// highlighting.
        /// </summary>
        readonly List<Button> _tabButtons = new List<Button>();
    }

    /// <summary>Re-resolves fonts once per second and keeps the IMGUI skin on the UI font.</summary>
    [DefaultExecutionOrder(-1000)]
    internal sealed class UiFontSkin : MonoBehaviour
    {
        const float SweepSeconds = 1f;
        float _nextSweep;

        void Update()
        {
            // Unscaled time keeps sweeps going while the game's time scale is zero; _nextSweep
            // starts at 0, so the first Update sweeps at once.
            if (Time.unscaledTime < _nextSweep) return;
            _nextSweep = Time.unscaledTime + SweepSeconds;
            UiFonts.Sweep();
        }

        void OnGUI()
        {
            var font = UiFonts.ImguiFont;
            // Assigns the skin font only when it differs and a font has been resolved, leaving the
            // default skin in place until then.
            if (font != null && GUI.skin.font != font) GUI.skin.font = font;
        }
    }
}
