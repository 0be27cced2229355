/*
 * Shows a modal window listing a set of activity runners, with a card on the right describing the
 * selected runner and offering Join, Ready and Start actions that call that runner's own requests.
 * Build creates the backdrop and window the first time Open runs, on the shared Windows layer.
 * Open and Close show or hide them and take or release input focus and Escape. While open, Update
 * refreshes every label ten times a second and closes the window on Escape, on E, or in the frame
 * a game the local player is in starts counting down. LateUpdate scales the window down to fit
 * small screens.
 */
using System;
using MineRex.Activities;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Player;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MineRex.UI
{
    // One house, every game. Walking up and interacting opens a window onto
    // the runners; the list on the left picks which game the card shows.
    //
    // All the intent still goes through the runner it's showing, never through
    // this menu: it's a window onto a game, not the game's UI.
    public sealed class ActivityHouseMenu : MonoBehaviour, IInteractable
    {
        /// <summary>
        /// Layout sizes in canvas units. WindowWidth is also the reference width for the
        /// shrink-to-fit scale in LateUpdate.
        /// </summary>
        const float WindowWidth = 1180;
        /// <summary>
        /// Serves as both the scroll list's height and the card's fixed height, so the two columns
        /// line up.
        /// </summary>
        const float BodyHeight = 680;
        const float ListWidth = 340;
        const float ItemHeight = 66;
        const float CloseWidth = 180;
        const float ButtonHeight = 52;
        const float SectionGap = 6;

        /// <summary>
        /// List order is display order, and _selected indexes into it. Null entries get a hidden
        /// list item. BuildList sizes the item arrays from this array's length when the window is
        /// first built.
        /// </summary>
        [SerializeField] ActivityRunner[] _runners = Array.Empty<ActivityRunner>();

        bool _open;
        /// <summary>
        /// Kept apart from _open so Close and OnDisable release the input focus only if this menu
        /// actually holds it.
        /// </summary>
        bool _holdingFocus;
        /// <summary>
        /// Index into _runners, kept clamped to 0..Length-1. It is 0 when the array is empty, and
        /// then Selected returns null.
        /// </summary>
        int _selected;

        // The runner last joined while it was still finishing a round; it is
        // remembered so the card can say it's queued instead of offering Join
        // again.
        ActivityRunner _queuedRunner;

        // Esc/E are only watched a frame after opening, so the key that opened
        // the window isn't read back as a close request.
        int _openedFrame = -10;
        /// <summary>
        /// -1 means no Escape release is pending. Close sets it to the next frame and Update
        /// performs the release.
        /// </summary>
        int _escapeReleaseFrame = -1;

        // Whether a local game was counting down or running last frame, so the
        // frame one starts can be spotted.
        bool _localGameWasStarting;

        /// <summary>
        /// Created by Build and parented under the canvas layer, not under this object. Null until
        /// the first Open.
        /// </summary>
        RectTransform _window;
        Button[] _items;
        TextMeshProUGUI[] _itemLabels;
        TextMeshProUGUI _name;
        TextMeshProUGUI _status;
        TextMeshProUGUI _players;
        TextMeshProUGUI _goal;
        TextMeshProUGUI _controls;
        TextMeshProUGUI _win;
        Button _join;
        Button _ready;
        Button _start;
        TextMeshProUGUI _reason;
        TextMeshProUGUI _places;
        RectTransform _difficultyPanel;
        Button _difficultyButton;
        TextMeshProUGUI _difficultyDescription;

        /// <summary>
        /// Unscaled time of the next periodic Refresh. It uses unscaled time so a zero time scale
        /// does not freeze the card.
        /// </summary>
        float _nextRefresh;

        RectTransform _backdrop;

        public bool IsOpen => _open;
        public string Prompt => Loc.T("house.prompt");
        /// <summary>
        /// Before the window is built these return empty and false, because the widgets they read
        /// don't exist yet.
        /// </summary>
        public string ReasonText => _reason != null ? _reason.text : string.Empty;
        public bool CanPressJoin => _join != null && _join.interactable;

        public void Select(int index)
        {
            // Clamps out-of-range input: with 5 runners, Select(9) picks 4 and Select(-2) picks 0.
            // With no runners Max(0, -1) gives 0.
            _selected = Mathf.Clamp(index, 0, Mathf.Max(0, _runners.Length - 1));
            Refresh();
            EnsureSelectedVisible();
        }

        void EnsureSelectedVisible()
        {
            // Skips the scroll when the list isn't built yet or the index has no list item.
            if (_items == null || _selected >= _items.Length) return;
            var scroll = _items[_selected].GetComponentInParent<ScrollRect>();
            if (scroll == null) return;
            // Force a relayout first: a selection that just changed (or a list
            // built this frame) hasn't been measured yet.
            Canvas.ForceUpdateCanvases();
            var selected = _items[_selected].transform as RectTransform;
            // The item's bounds in viewport space, so they compare directly with viewport.rect.
            var bounds = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, selected);
            var viewport = scroll.viewport.rect;
            float delta = 0;
            // Example: an item whose top is at y=20 in a viewport whose yMax is 0 gives delta -20,
            // which moves the content down 20 so the top edge meets the viewport. An item below
            // the viewport moves up instead. An item taller than the viewport is aligned by its
            // top.
            if (bounds.max.y > viewport.yMax) delta = viewport.yMax - bounds.max.y;
            else if (bounds.min.y < viewport.yMin) delta = viewport.yMin - bounds.min.y;
            // Ignores sub-pixel differences so an item that is already visible leaves the content
            // untouched.
            if (Mathf.Abs(delta) > 0.01f)
                scroll.content.anchoredPosition += new Vector2(0, delta);
        }

        public void Configure(ActivityRunner[] runners)
        {
            // Null becomes an empty array, so every Length check and loop elsewhere can skip a
            // null test.
            _runners = runners ?? Array.Empty<ActivityRunner>();
        }

        /// <summary>
        /// Not offered while the window is already open, or when there is no game to show.
        /// </summary>
        public bool CanInteract(InteractionContext context) => !_open && _runners.Length > 0;

        public void Interact(InteractionContext context)
        {
            Open();
        }

        public void Open()
        {
            if (_open) return;
            _open = true;
            _openedFrame = Time.frameCount;
            // Starts on the first game the local player takes part in, or on 0 if there is none.
            // Spectating does not count here.
            _selected = Mathf.Clamp(IndexOfLocalGame(), 0, Mathf.Max(0, _runners.Length - 1));
            // Focus and Escape are claimed before Build and Refresh. Close and OnDisable give both
            // back.
            UiInputFocus.GetOrCreate().Acquire(this);
            UiInputFocus.HoldEscape(this);
            _holdingFocus = true;
            // Widgets are built only on the first Open and reused afterwards. Refresh and
            // EnsureSelectedVisible need them, so they come after this line.
            if (_window == null) Build();
            _backdrop.gameObject.SetActive(true);
            _window.gameObject.SetActive(true);
            Refresh();
            EnsureSelectedVisible();
        }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            // Null checks cover a Close that arrives before the window was ever built.
            if (_backdrop != null) _backdrop.gameObject.SetActive(false);
            if (_window != null) _window.gameObject.SetActive(false);
            if (_holdingFocus)
            {
                UiInputFocus.GetOrCreate().Release(this);
                _holdingFocus = false;
            }
            // Escape is released a frame later, after everything that reacts
            // to this frame's keys has had its chance.
            _escapeReleaseFrame = Time.frameCount + 1;
        }

        // The window lives on a shared canvas, so being disabled must not leave
        // the backdrop or the input focus held.
        void OnDisable()
        {
            if (_holdingFocus)
            {
                UiInputFocus.GetOrCreate().Release(this);
                _holdingFocus = false;
            }
            // Released at once rather than a frame later, because a disabled component gets no
            // Update to carry out the delayed release.
            UiInputFocus.ReleaseEscape(this);
            if (_backdrop != null) _backdrop.gameObject.SetActive(false);
            _open = false;
            if (_window != null) _window.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // The backdrop and window hang under the canvas, not under this object, so they would
            // outlive it unless destroyed here.
            if (_backdrop != null) Destroy(_backdrop.gameObject);
            if (_window != null) Destroy(_window.gameObject);
        }

        void Update()
        {
            // Carries out the delayed Escape release that Close scheduled, whether or not the
            // window has reopened since.
            if (_escapeReleaseFrame >= 0 && Time.frameCount >= _escapeReleaseFrame)
            {
                UiInputFocus.ReleaseEscape(this);
                _escapeReleaseFrame = -1;
            }

            // Checked every frame, not just while open, so the frame a local
            // game starts is caught either way; the window closes then.
            bool starting = LocalGameStarting();
            // Rising edge only: becameStarting is true in the single frame where the state goes
            // from false to true. A game already running when the window opens does not close it.
            bool becameStarting = starting && !_localGameWasStarting;
            _localGameWasStarting = starting;
            if (!_open) return;
            if (becameStarting)
            {
                Close();
                return;
            }

            // Escape and E both close the window.
            var keyboard = Keyboard.current;
            // Example: opened on frame 100, keys are first read on frame 102.
            if (keyboard != null && Time.frameCount > _openedFrame + 1)
            {
                if (keyboard.escapeKey.wasPressedThisFrame || keyboard.eKey.wasPressedThisFrame)
                {
                    Close();
                    return;
                }
            }

            // Throttles Refresh to at most once every 0.1 seconds of real time.
            if (Time.unscaledTime >= _nextRefresh)
            {
                _nextRefresh = Time.unscaledTime + 0.1f;
                Refresh();
            }
        }

        void LateUpdate()
        {
            // Shrink the window only when it doesn't fit the screen. LateUpdate
            // so it runs after the layout has been measured this frame.
            if (!_open || _window == null) return;
            // Scale is worked out against the window's parent with a 20-unit margin on each side.
            var parent = (RectTransform)_window.parent;
            Vector2 tall = _window.rect.size;
            // Example: a parent 1000 wide and 800 tall with a window 900 tall gives width 960/1180
            // ≈ 0.81 and height 760/900 ≈ 0.84, so the scale is 0.81. Min with 1 means the window
            // is never enlarged, and Max(1, height) avoids dividing by zero before layout.
            float fit = Mathf.Min(1f,
                Mathf.Min((parent.rect.width - 40) / WindowWidth,
                          (parent.rect.height - 40) / Mathf.Max(1f, tall.y)));
            // Floors the scale at 0.3 so a tiny parent cannot collapse the window to nothing.
            _window.localScale = Vector3.one * Mathf.Max(0.3f, fit);
        }

        // Runs every frame, so no allocation.
        bool LocalGameStarting()
        {
            foreach (var runner in _runners)
            {
                // Unspawned runners are skipped because their state can't be read yet.
                if (runner == null || !runner.IsNetworkSpawned || !runner.IsLocalParticipant) continue;
                var state = runner.State;
                if (state == ActivityState.Countdown || state == ActivityState.Running) return true;
            }
            return false;
        }

        int IndexOfLocalGame()
        {
            for (int i = 0; i < _runners.Length; i++)
            {
                // Returns the first match in list order. If the player is in none of the games, it
                // falls back to 0.
                if (_runners[i] != null && _runners[i].IsNetworkSpawned && _runners[i].IsLocalParticipant) return i;
            }
            return 0;
        }

        static ActivityState StateOf(ActivityRunner runner)
        {
            // Before the networked object exists there's no state to read yet.
            return runner != null && runner.IsNetworkSpawned ? runner.State : ActivityState.Idle;
        }

        ActivityRunner Selected => _selected >= 0 && _selected < _runners.Length ? _runners[_selected] : null;

        void Build()
        {
            // The backdrop is created before the window on the same layer, so the window is the
            // later sibling and draws over it. It stretches across the layer as 72% black.
            _backdrop = new GameObject("ActivityHouseBackdrop", typeof(RectTransform), typeof(Image)).GetComponent<RectTransform>();
            _backdrop.SetParent(UiCanvas.GetOrCreate().Layer(UiLayer.Windows), false);
            UiBuilder.Stretch(_backdrop);
            _backdrop.GetComponent<Image>().color = new Color(0f, 0f, 0f, 0.72f);

            // The window panel has a vertical layout, so the header, body and footer rows stack in
            // the order they are added below.
            _window = UiBuilder.Panel(UiCanvas.GetOrCreate().Layer(UiLayer.Windows), "ActivityHouse");
            _window.GetComponent<Image>().sprite = UiSkin.Card;
            UiBuilder.AnchorCenter(_window, WindowWidth);
            var vertical = _window.GetComponent<VerticalLayoutGroup>();
            vertical.padding = new RectOffset(32, 32, 26, 22);
            vertical.spacing = 18;

            var header = UiBuilder.Row(_window, "Header");
            var title = UiBuilder.Label(header, "Title", 32, TextAlignmentOptions.MidlineLeft);
            title.text = Loc.T("house.window");
            title.fontStyle = FontStyles.Bold;
            title.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            // Close is wired directly, so the button follows the same path as the Escape and E
            // keys.
            var closeButton = UiBuilder.Button(header, "Close", Loc.T("house.close"), Close);
            closeButton.GetComponent<LayoutElement>().preferredWidth = CloseWidth;
            SetCaptionSize(closeButton, 20);

            var body = UiBuilder.Row(_window, "Body");
            var layout = body.GetComponent<HorizontalLayoutGroup>();
            layout.spacing = 24;
            layout.childAlignment = TextAnchor.UpperLeft;
            layout.childForceExpandHeight = true;

            // The game list keeps a fixed width beside the card.
            var list = UiBuilder.ScrollList(body, "Games", BodyHeight, 8);
            // ScrollList returns the content transform. The LayoutElement that sizes the list
            // inside the body row sits two parents up.
            var scroll = list.parent.parent.GetComponent<LayoutElement>();
            scroll.minWidth = ListWidth;
            scroll.preferredWidth = ListWidth;
            scroll.flexibleWidth = 0;
            // The list is added before the card, so it is the left child of the horizontal body
            // row.
            BuildList(list);
            BuildCard(body);

            var footer = UiBuilder.Row(_window, "Footer");
            _places = UiBuilder.Label(footer, "Places", 18.7f, TextAlignmentOptions.MidlineLeft);
            _places.color = UiTheme.TextDim;
            _places.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            var hint = UiBuilder.Label(footer, "Hint", 18.7f, TextAlignmentOptions.MidlineRight);
            hint.text = Loc.T("house.hint");
            hint.color = UiTheme.TextDim;
        }

        void BuildList(RectTransform list)
        {
            // Parallel to _runners: item i and label i always belong to runner i.
            _items = new Button[_runners.Length];
            _itemLabels = new TextMeshProUGUI[_runners.Length];
            for (int i = 0; i < _runners.Length; i++)
            {
                // A copy is taken for the lambda because a for loop shares one i across
                // iterations. Capturing i directly would make every button select Length.
                int index = i;
                // The caption starts empty; RefreshItem writes the two-line text.
                var item = UiBuilder.Button(list, "Game " + i, string.Empty, () => Select(index));
                item.GetComponent<LayoutElement>().minHeight = ItemHeight;
                var label = item.GetComponentInChildren<TextMeshProUGUI>();
                label.alignment = TextAlignmentOptions.MidlineLeft;
                // A fixed size, one line per row, and an ellipsis keep every item the same height,
                // whatever name length a game has.
                label.enableAutoSizing = false;
                label.fontSize = 18.4f;
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
                label.rectTransform.offsetMin = new Vector2(16, 4);
                label.rectTransform.offsetMax = new Vector2(-12, -4);
                _items[i] = item;
                _itemLabels[i] = label;
            }
        }

        void BuildCard(RectTransform body)
        {
            // All the card's labels and buttons are created once here. RefreshCard only changes
            // their text, state and visibility afterwards.
            var card = UiBuilder.Column(body, "Card", 8);
            // A fixed height, so switching games doesn't resize the window.
            var cardLayout = card.gameObject.AddComponent<LayoutElement>();
            cardLayout.flexibleWidth = 1;
            cardLayout.minHeight = BodyHeight;
            cardLayout.preferredHeight = BodyHeight;
            cardLayout.flexibleHeight = 0;
            _name = UiBuilder.Label(card, "Name", 28, TextAlignmentOptions.MidlineLeft);
            _name.fontStyle = FontStyles.Bold;
            _status = UiBuilder.Label(card, "Status", 20, TextAlignmentOptions.MidlineLeft);
            _status.color = UiTheme.Accent;
            _players = UiBuilder.Label(card, "Players", 18.7f, TextAlignmentOptions.MidlineLeft);
            _players.color = UiTheme.TextDim;

            _goal = Section(card, "house.section.goal");
            _controls = Section(card, "house.section.controls");
            _win = Section(card, "house.section.win");
            // Hidden by RefreshCard unless the selected runner carries an IActivityDifficulty.
            _difficultyPanel = UiBuilder.Column(card, "LogDifficulty", 5);
            _difficultyButton = UiBuilder.Button(_difficultyPanel, "ChangeDifficulty", string.Empty, () =>
            {
                // The runner is looked up at click time, so the button acts on whichever game is
                // selected now. A client without a server-initialized host, or one that may not
                // change difficulty, does nothing.
                var host = Selected != null ? Selected.GetComponent<IActivityDifficulty>() : null;
                if (host != null && host.IsServerInitialized && host.CanChangeDifficulty) host.RequestCycleDifficulty();
            });
            SetCaptionSize(_difficultyButton, 20);
            _difficultyDescription = UiBuilder.Label(_difficultyPanel, "Description", 18.7f, TextAlignmentOptions.TopLeft);
            _difficultyDescription.color = UiTheme.TextDim;
            // A flexible spacer absorbs the unused part of the card's fixed height, which keeps
            // the action buttons and reason line at the bottom.
            UiBuilder.Column(card, "Spacer", 0).gameObject.AddComponent<LayoutElement>().flexibleHeight = 1;

            var buttons = UiBuilder.Row(card, "Buttons");
            buttons.GetComponent<HorizontalLayoutGroup>().childForceExpandWidth = true;
            // The names "Join" and "Start" matter: SetButton checks button.name to give these two
            // the primary look.
            _join = ActionButton(buttons, "Join", OnJoinPressed);
            _ready = ActionButton(buttons, "Ready", () => Selected?.RequestToggleReady());
            _start = ActionButton(buttons, "Start", OnStartPressed);

            _reason = UiBuilder.Label(card, "Reason", 18.7f, TextAlignmentOptions.MidlineLeft);
            _reason.color = UiTheme.TextDim;
        }

        // A thin gap first, its own 0-width child rather than `spacing` on
        // the group, which would also put a gap between the title and its own
        // text.
        static TextMeshProUGUI Section(RectTransform card, string titleKey)
        {
            // The returned label is the section's body text. The gap and the title are set once
            // here and never touched again.
            var gap = UiBuilder.Column(card, "Gap", 0);
            gap.gameObject.AddComponent<LayoutElement>().minHeight = SectionGap;
            var title = UiBuilder.Label(card, titleKey, 17.6f, TextAlignmentOptions.MidlineLeft);
            title.text = Loc.T(titleKey).ToUpperInvariant();
            title.color = UiTheme.Accent;
            title.fontStyle = FontStyles.Bold;
            title.characterSpacing = 4;
            return UiBuilder.Label(card, titleKey + " text", 20, TextAlignmentOptions.TopLeft);
        }

        static Button ActionButton(Transform row, string name, UnityEngine.Events.UnityAction onClick)
        {
            var button = UiBuilder.Button(row, name, string.Empty, onClick);
            var layout = button.GetComponent<LayoutElement>();
            layout.minHeight = ButtonHeight;
            layout.flexibleWidth = 1;
            SetCaptionSize(button, 20);
            return button;
        }

        static void SetCaptionSize(Button button, float size)
        {
            // Captions at a set size; autosizing may shrink them no further
            // than 18.
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            // Example: size 20 allows autosizing between 18 and 20. A size of 16 pins both limits
            // at 16.
            label.fontSize = size;
            label.fontSizeMax = size;
            label.fontSizeMin = Mathf.Min(size, 18);
        }

        void Refresh()
        {
            // Nothing to update until Build has run.
            if (_window == null) return;
            for (int i = 0; i < _runners.Length; i++) RefreshItem(i);
            RefreshCard(Selected);
            // The footer line comes from ActivityHouseBoard, not from these runners.
            SetText(_places, ActivityHouseBoard.PlacesLine("   ·   "));
        }

        // Two lines: name, then how many are in and where it stands. Busy
        // games are dimmed, not hidden.
        void RefreshItem(int i)
        {
            var runner = _runners[i];
            // A missing runner hides its item; the slot stays in the arrays so indices still line
            // up.
            if (runner == null) { _items[i].gameObject.SetActive(false); return; }
            var state = StateOf(runner);
            // Unspawned runners count as having no players and as not joined by the local player.
            int joined = runner.IsNetworkSpawned ? runner.Participants.Count : 0;
            bool mine = runner.IsNetworkSpawned && runner.IsLocalParticipant;
            // ComingSoon replaces the whole status, including the "you" marker.
            string status = runner.ComingSoon ? Loc.T("house.soon") : ActivityHouseStatus.Describe(state, joined, runner.Rules.MaxPlayers) + (mine ? " · " + Loc.T("house.you") : string.Empty);
            // ToHtmlStringRGB returns hex without a leading '#', so the tag adds one.
            SetText(_itemLabels[i], "<b>" + runner.DisplayName + "</b>\n<size=80%><color=#" + ColorUtility.ToHtmlStringRGB(UiTheme.TextDim) + ">" + status + "</color></size>");
            // The selected game shows the pressed sprite. It is reapplied on each refresh so a new
            // selection updates every item.
            _items[i].image.sprite = i == _selected ? UiSkin.ButtonPressed : UiSkin.Button;
            // Busy games are dimmed to 60% opacity, except when selected, so the selected item is
            // always shown at full opacity.
            _itemLabels[i].alpha = ActivityHouseStatus.IsBusy(state) && i != _selected ? 0.6f : 1f;
        }

        void RefreshCard(ActivityRunner runner)
        {
            // Hidden first, then shown again further down only when the runner has a difficulty
            // component. Early returns therefore leave it hidden.
            _difficultyPanel.gameObject.SetActive(false);
            if (runner == null)
            {
                // With no runner, every action is disabled. The other card labels keep their
                // previous text.
                _join.interactable = _ready.interactable = _start.interactable = false;
                SetText(_name, Loc.T("house.pick"));
                return;
            }
            bool spawned = runner.IsNetworkSpawned;
            var state = StateOf(runner);
            var rules = runner.Rules;
            int joined = spawned ? runner.Participants.Count : 0;
            bool mine = spawned && runner.IsLocalParticipant;
            // Only the side whose runner reports IsServerInitialized gets the Start/Stop control
            // and editable difficulty.
            bool isHost = spawned && runner.IsServerInitialized;
            var config = runner.Config;

            SetText(_name, runner.DisplayName);
            SetText(_status, ActivityHouseStatus.Describe(state, joined, rules.MaxPlayers));
            SetText(_players, Loc.T("house.players", rules.MinPlayers, rules.MaxPlayers)
                + (joined > 0 ? "   ·   " + Loc.T("house.joined", joined, rules.MaxPlayers, runner.ReadyCount) : string.Empty));

            // Without a config, the goal falls back to the runner's rules text, and the controls
            // and win sections are left blank.
            SetText(_goal, config != null ? config.GoalText : runner.RulesText);
            // With no registered input reader, null actions are passed to KeyNames.Expand.
            var reader = ServiceLocator.TryGet<PlayerInputReader>(out var activeReader) ? activeReader : null;
            SetText(_controls, config != null ? UiHint.AsList(KeyNames.Expand(config.ControlsText, reader != null ? reader.Actions : null)) : string.Empty);
            SetText(_win, config != null ? config.WinText : string.Empty);

            // Any game with a host-editable difficulty gets the same control;
            // the delivery game labels it as a route.
            var hostDifficulty = runner.GetComponent<IActivityDifficulty>();
            _difficultyPanel.gameObject.SetActive(hostDifficulty != null);
            if (hostDifficulty != null)
            {
                // Clamped so the localisation key always ends in 0, 1 or 2: a difficulty of 5
                // shows level 2.
                int level = Mathf.Clamp(hostDifficulty.Difficulty, 0, 2);
                bool isDelivery = runner.ActivityId == "delivery";
                SetButton(_difficultyButton,
                    isDelivery ? Loc.T("delivery.route", Loc.T("delivery.route." + level)) : Loc.T("ui.log.difficulty", Loc.T("ui.log.level." + level)),
                    isHost && hostDifficulty.CanChangeDifficulty);
                SetText(_difficultyDescription,
                    Loc.T((isDelivery ? "delivery.route.description." : "ui.log.description.") + level) + "\n" + Loc.T(isHost ? "ui.log.locked_hint" : "ui.log.host_hint"));
            }

            // Coming-soon games stop here: Join is disabled and Ready and Start are hidden, before
            // the room and normal branches can change them.
            if (runner.ComingSoon)
            {
                SetText(_status, Loc.T("house.soon"));
                SetButton(_join, Loc.T("house.join"), false);
                _ready.gameObject.SetActive(false);
                _start.gameObject.SetActive(false);
                SetText(_reason, Loc.T("house.soon_hint"));
                return;
            }

            // A room is entered, not joined: there's no Leave or Ready here.
            if (runner.GetComponent<ActivityRoom>() != null)
            {
                string block = ActivityAvailability.JoinBlock(spawned, state, joined, rules.MaxPlayers);
                // A running room the player isn't in can only be watched, so Join becomes a
                // Spectate button.
                if (spawned && !mine && state == ActivityState.Running)
                {
                    string spectate = ActivityAvailability.SpectateText(SpectatorRules.Check(state, mine, runner.IsLocalSpectator, runner.Spectators.Count, runner.MaxSpectators, OtherGameLocal(runner)), runner.MaxSpectators);
                    // SpectateText returns a message only when watching is blocked. Null means the
                    // button is enabled and the hint is shown instead.
                    SetButton(_join, Loc.T("house.spectate"), spectate == null);
                    _ready.gameObject.SetActive(false);
                    _start.gameObject.SetActive(false);
                    SetText(_reason, spectate ?? Loc.T("house.spectate_hint"));
                    return;
                }
                // A player already in the room can always press it again, even when the room would
                // block newcomers.
                SetButton(_join, Loc.T("house.enter_room"), block == null || mine);
                _ready.gameObject.SetActive(false);
                _start.gameObject.SetActive(false);
                SetText(_reason, mine ? Loc.T("house.room_hint") : (block ?? Loc.T("house.room_hint")));
                return;
            }

            // No join block for a participant, because the Join button becomes Leave for them.
            string joinBlock = mine ? null : ActivityAvailability.JoinBlock(spawned, state, joined, rules.MaxPlayers);
            bool canWatch = spawned && !mine && state == ActivityState.Running;
            string watchAvailability = null;
            if (canWatch)
            {
                watchAvailability = ActivityAvailability.SpectateText(SpectatorRules.Check(state, mine, runner.IsLocalSpectator, runner.Spectators.Count, runner.MaxSpectators, OtherGameLocal(runner)), runner.MaxSpectators);
                // While watching is possible, the reason line shows the spectate status or hint in
                // place of any join block.
                joinBlock = watchAvailability ?? Loc.T("house.spectate_hint");
            }

            // A game showing results takes joins as a queue. _queuedRunner is forgotten once that
            // runner leaves Results, so a later round offers Join again.
            bool queued = spawned && !mine && state == ActivityState.Results;
            bool holdingSeat = queued && _queuedRunner == runner;
            if (!queued && _queuedRunner == runner) _queuedRunner = null;

            // Label precedence: Leave, then Spectate, then Queued, then Join queue, then plain
            // Join.
            string joinLabel = mine ? "house.leave" : canWatch ? "house.spectate" : holdingSeat ? "house.queued" : queued ? "house.join_queue" : "house.join";
            // Spectate depends only on spectator availability. Otherwise Join needs no block and
            // no seat already held.
            SetButton(_join, Loc.T(joinLabel), canWatch ? watchAvailability == null : joinBlock == null && !holdingSeat);
            // Ready exists only for participants, and toggles between Ready and Not ready.
            _ready.gameObject.SetActive(mine);
            if (mine) SetButton(_ready, Loc.T(runner.IsLocalReady ? "house.notready" : "house.ready"), ActivityAvailability.ReadyBlock(state) == null);

            // During a countdown or run the host's Start becomes Stop, and it is always enabled
            // then.
            bool cancellable = isHost && (state == ActivityState.Running || state == ActivityState.Countdown);
            string startBlock = cancellable ? null : ActivityAvailability.StartBlock(isHost, state, joined, rules.MinPlayers);
            _start.gameObject.SetActive(isHost);
            if (isHost) SetButton(_start, Loc.T(cancellable ? "house.stop" : "house.start"), startBlock == null);

            // The reason line shows the first that applies: a join or spectate block, the queue or
            // results note, a note that joining moves the player out of another game, then a start
            // block.
            string reason = joinBlock ?? (queued ? Loc.T(holdingSeat ? "house.why.queued" : "house.why.results") : !mine && OtherGameJoined(runner) ? Loc.T("house.moving") : startBlock ?? string.Empty);
            SetText(_reason, reason);
        }

        void OnJoinPressed()
        {
            var runner = Selected;
            // Presses before the runner is spawned are ignored.
            if (runner == null || !runner.IsNetworkSpawned) return;
            // Always through the runner's own requests; a running game the
            // player isn't in is watched instead of joined.
            if (!runner.IsLocalParticipant && runner.State == ActivityState.Running)
            {
                runner.RequestSpectate();
                Close();
                return;
            }
            // Leave applies only outside rooms. A participant in a room falls through to
            // RequestJoin, so the button re-enters the room.
            if (runner.IsLocalParticipant && runner.GetComponent<ActivityRoom>() == null)
            {
                runner.RequestLeave();
                return;
            }
            runner.RequestJoin();
            // Remembered so the next refresh shows "queued" rather than offering the queue again.
            if (runner.State == ActivityState.Results && !runner.IsLocalParticipant) _queuedRunner = runner;
            // Entering a room closes the window; joining an ordinary game keeps it open so Ready
            // can be pressed.
            if (runner.GetComponent<ActivityRoom>() != null) Close();
        }

        void OnStartPressed()
        {
            var runner = Selected;
            // Only the host side may start or stop; on other peers the press does nothing.
            if (runner == null || !runner.IsNetworkSpawned || !runner.IsServerInitialized) return;
            var state = runner.State;
            // Stop is the Start button relabelled once a game is counting down
            // or running.
            if (state == ActivityState.Running || state == ActivityState.Countdown) runner.RequestCancelByHost();
            else runner.RequestStartByHost();
        }

        // Join and Start get the primary look.
        static void SetButton(Button button, string caption, bool interactable)
        {
            var label = button.GetComponentInChildren<TextMeshProUGUI>();
            SetText(label, caption);
            button.interactable = interactable;
            // Disabled captions drop to 45% opacity. The primary look is set on every call, keyed
            // on the button's name.
            label.alpha = interactable ? 1 : 0.45f;
            UiBuilder.Primary(button, button.name == "Join" || button.name == "Start");
        }

        static void SetText(TextMeshProUGUI label, string text)
        {
            // Skips the assignment when the text is unchanged, since Refresh runs ten times a
            // second.
            if (label.text != text) label.text = text;
        }

        // Whether the local player is already in or watching another game.
        bool OtherGameLocal(ActivityRunner except)
        {
            // Counts spectating as well as playing; used by SpectatorRules to decide whether this
            // game may be watched.
            foreach (var runner in _runners)
            {
                if (runner == null || runner == except || !runner.IsNetworkSpawned) continue;
                if (runner.IsLocalParticipant || runner.IsLocalSpectator) return true;
            }
            return false;
        }

        bool OtherGameJoined(ActivityRunner except)
        {
            // Counts only participation, not spectating; used to warn that joining this game moves
            // the player out of another.
            foreach (var runner in _runners)
            {
                if (runner == null || runner == except || !runner.IsNetworkSpawned) continue;
                if (runner.IsLocalParticipant) return true;
            }
            return false;
        }
    }
}
