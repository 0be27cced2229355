/*
 * Builds a main-menu overlay in code at startup, then keeps it in step each frame with state held
 * by the MainMenuView on the same object. Start looks up the view, the lobby panel and the
 * settings window. It picks the first section from the platform's online state and calls Build,
 * which creates a root under the canvas windows layer holding the title, the left button column,
 * the name block and the right panel. Each Update locks the action buttons while busy, refreshes
 * the Steam line and the return button, and rebuilds the panel only when a state key changes. It
 * also copies name and address back into fields that are not focused.
 */
using MineRex.Core;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>
    /// 主菜单。左列是固定纵列（Steam 状态、返回、好友联机、单机、公开联机、
    /// 手动连接、设置、退出），上下位置不变；右侧是一块面板，按所选的一段
    /// 切换内容：好友联机时放大厅，手动连接时放地址输入。
    /// </summary>
    public sealed class MainMenuScreen : MonoBehaviour
    {
        /// <summary>面板当前是哪一段。</summary>
        public enum Section { Friends, Direct }

        /// <summary>
        /// Layout values in canvas units, measured from the top-left corner: the 380-wide column
        /// starts at 70 and ends at 450, leaving a 50-unit gap before the panel at 500.
        /// </summary>
        const float Margin = 70f;
        const float ColumnWidth = 380f;
        const float PanelLeft = 500f;
        const float PanelWidth = 820f;
        const float ContentTop = 230f;
        const float PanelHeight = 730f;
        const float PrimaryHeight = 86f;

        MainMenuView _menu;
        LobbyMenuPanel _lobby;
        SettingsWindow _settings;
        Section _section;

        RectTransform _root;

        // 左列上会动的部分
        TextMeshProUGUI _steamText;
        Image _steamBox;
        Button _returnButton;
        TextMeshProUGUI _returnLabel;
        Button[] _actionButtons;

        // 右侧面板
        TextMeshProUGUI _panelTitle;
        RectTransform _panelContent;
        TMP_InputField _nameField;
        TMP_InputField _addressField;
        /// <summary>
        /// The state key the panel was last built from; null means the next Update rebuilds the
        /// panel whatever the state.
        /// </summary>
        string _panelKey;

        public Section Current => _section;
        /// <summary>
        /// False until Start has run Build, and false again once the root is destroyed.
        /// </summary>
        public bool IsBuilt => _root != null;

        /// <summary>打开哪一段。</summary>
        public void Show(Section section)
        {
            _section = section;
            // Clearing the key is what makes the switch visible: the panel itself is rebuilt by
            // RefreshPanel on the next Update, not here.
            _panelKey = null;
        }

        void Start()
        {
            _menu = GetComponent<MainMenuView>();
            // Either lookup can return null, and every later use of _lobby and _settings checks
            // for that.
            _lobby = FindAnyObjectByType<LobbyMenuPanel>();
            _settings = FindAnyObjectByType<SettingsWindow>();

            // 在线就默认看联机，否则看手动连接。
            _section = SteamOnline ? Section.Friends : Section.Direct;
            // The lobby is only requested when the menu opens on the friends section; the friends
            // button requests it again whenever it is pressed.
            if (_section == Section.Friends && _lobby != null)
                _lobby.EnsureLobbyWhenReady();

            Build();
        }

        void OnDestroy()
        {
            // The root hangs under the shared canvas rather than under this object, so it would
            // outlive this component without this explicit destroy.
            if (_root != null)
                Destroy(_root.gameObject);
        }

        /// <summary>
        /// False when no platform service is registered; it is read anew on each access, so the
        /// Steam line and the panel key follow the platform going on or offline.
        /// </summary>
        static bool SteamOnline =>
            ServiceLocator.TryGet<IPlatformService>(out var platform) && platform.IsOnline;

        // ------------------------------------------------------------ 建制

        void Build()
        {
            var canvas = UiCanvas.GetOrCreate();
            _root = new GameObject("MainMenuScreen", typeof(RectTransform)).GetComponent<RectTransform>();
            _root.SetParent(canvas.Layer(UiLayer.Windows), false);
            UiBuilder.Stretch(_root);

            var title = UiBuilder.OverlayLabel(_root, "Title", 76f, TextAlignmentOptions.TopLeft);
            title.text = Loc.T("menu.title");
            title.color = UiTheme.Accent;
            // Negative y moves down from the top edge because Place anchors at the top-left.
            Place(title.rectTransform, new Vector2(Margin, -48f), new Vector2(1200f, 96f));

            var subtitle = UiBuilder.OverlayLabel(_root, "Subtitle", 26f, TextAlignmentOptions.TopLeft);
            subtitle.text = Loc.T("menu.subtitle");
            subtitle.color = new Color(0.91f, 0.85f, 0.75f);
            subtitle.fontStyle = FontStyles.Normal;
            Place(subtitle.rectTransform, new Vector2(Margin + 4f, -140f), new Vector2(1200f, 40f));

            BuildColumn();
            BuildPanel();

            var version = UiBuilder.Label(_root, "Version", 20f, TextAlignmentOptions.BottomRight);
            version.text = Loc.T("menu.version", Application.version);
            version.color = UiTheme.TextDim;
            var v = version.rectTransform;
            v.pivot = new Vector2(1f, 0f);
            v.anchorMax = v.anchorMin = new Vector2(1f, 0f);
            v.anchoredPosition = new Vector2(-24f, 16f);
            v.sizeDelta = new Vector2(520f, 36f);
        }

        /// <summary>
        /// Pins a rect by its top-left corner to the parent's top-left corner, so topLeft (70,
        /// -230) puts the corner 70 right and 230 down; a zero height is left for a
        /// ContentSizeFitter to fill.
        /// </summary>
        static void Place(RectTransform rect, Vector2 topLeft, Vector2 size)
        {
            rect.pivot = new Vector2(0f, 1f);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.anchoredPosition = topLeft;
            rect.sizeDelta = size;
        }

        void BuildColumn()
        {
            var column = UiBuilder.Column(_root, "Column", 12f);
            Place(column, new Vector2(Margin, -ContentTop), new Vector2(ColumnWidth, 0f));
            column.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var steam = MenuWidgets.Box(column, "Steam", string.Empty);
            _steamText = steam;
            // The text's parent is read for its Image, so this depends on Box putting the label
            // directly under the boxed object.
            _steamBox = steam.transform.parent.GetComponent<Image>();
            steam.gameObject.AddComponent<LayoutElement>().minHeight = 30f;

            _returnButton = UiBuilder.Button(column, "Return", string.Empty, () =>
            {
                // Each launch action first writes the sanitized name back to the view; SyncFields
                // then copies it into the name field once that field loses focus.
                _menu.PlayerName = PlayerNameRules.Sanitize(_menu.PlayerName);
                _menu.ReturnToLast();
            });
            _returnButton.image.color = new Color(0.8f, 1f, 0.85f);
            _returnLabel = _returnButton.GetComponentInChildren<TextMeshProUGUI>();

            var friends = UiBuilder.Button(column, "PlayFriends", Loc.T("menu.play_friends"), () =>
            {
                Show(Section.Friends);
                if (_lobby != null)
                    _lobby.EnsureLobbyWhenReady();
            });
            UiBuilder.Primary(friends, true);
            friends.GetComponent<LayoutElement>().minHeight = PrimaryHeight;
            var friendsLabel = friends.GetComponentInChildren<TextMeshProUGUI>();
            friendsLabel.fontSizeMax = 34f;
            friendsLabel.fontStyle = FontStyles.Bold;
            // Hidden rather than removed, so it stays in _actionButtons and still gets the busy
            // toggle.
            if (!PlatformCapabilities.HasSteam)
                friends.gameObject.SetActive(false);

            var solo = UiBuilder.Button(column, "PlaySolo", Loc.T("menu.play_solo"), () =>
            {
                _menu.PlayerName = PlayerNameRules.Sanitize(_menu.PlayerName);
                _menu.Host();
            });

            var publicGame = UiBuilder.Button(column, "PlayPublic", Loc.T("menu.play_public"), () =>
            {
                _menu.PlayerName = PlayerNameRules.Sanitize(_menu.PlayerName);
                _menu.JoinPublic();
            });
            UiBuilder.Primary(publicGame, true);
            publicGame.GetComponent<LayoutElement>().minHeight = PrimaryHeight;
            var publicLabel = publicGame.GetComponentInChildren<TextMeshProUGUI>();
            publicLabel.fontSizeMax = 34f;
            publicLabel.fontStyle = FontStyles.Bold;

            var direct = UiBuilder.Button(column, "PlayIp", Loc.T("menu.play_ip"),
                () => Show(Section.Direct));
            var settings = UiBuilder.Button(column, "Settings", Loc.T("common.settings"),
                () => { if (_settings != null) _settings.Open(); });
            var quit = UiBuilder.Button(column, "Quit", Loc.T("menu.quit"),
                () => Application.Quit());
            quit.image.color = new Color(1f, 0.78f, 0.74f);

            // The return button is listed so it is locked while busy too; whether it is shown at
            // all is decided in RefreshColumn.
            _actionButtons = new[] { friends, solo, publicGame, direct, settings, quit, _returnButton };

            // 名字固定贴底，不随模式移动。
            var nameBlock = UiBuilder.Column(_root, "NameBlock", 4f);
            nameBlock.pivot = new Vector2(0f, 0f);
            nameBlock.anchorMin = nameBlock.anchorMax = new Vector2(0f, 0f);
            nameBlock.anchoredPosition = new Vector2(Margin, 44f);
            nameBlock.sizeDelta = new Vector2(ColumnWidth, 0f);
            nameBlock.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            MenuWidgets.Caption(nameBlock, "NameCaption", Loc.T("menu.name"));
            _nameField = MenuWidgets.Input(nameBlock, "NameInput", 20, string.Empty);
            _nameField.text = _menu.PlayerName ?? string.Empty;
            // Every keystroke stores the raw text; the name is only sanitized when a launch action
            // runs.
            _nameField.onValueChanged.AddListener(value => _menu.PlayerName = value);
        }

        void BuildPanel()
        {
            var panel = UiBuilder.Panel(_root, "Panel");
            panel.GetComponent<Image>().sprite = UiSkin.Card;
            Place(panel, new Vector2(PanelLeft, -ContentTop), new Vector2(PanelWidth, 0f));
            var vertical = panel.GetComponent<VerticalLayoutGroup>();
            vertical.padding = new RectOffset(24, 24, 20, 20);
            vertical.spacing = 14f;

            _panelTitle = UiBuilder.Label(panel, "Title", 30f, TextAlignmentOptions.Center);
            _panelTitle.fontStyle = FontStyles.Bold;
            _panelContent = UiBuilder.ScrollList(panel, "Body", 600f, 12f);
        }

        // ------------------------------------------------------------ 刷新

        void Update()
        {
            // Stops when the object has no MainMenuView or the root is gone, so the refresh
            // methods below can use both without checks.
            if (_menu == null || _root == null)
                return;

            // An open settings window counts as busy, so the menu cannot launch a game while
            // settings are shown.
            bool busy = _menu.IsBusy || (_settings != null && _settings.IsOpen);

            foreach (var button in _actionButtons)
            {
                if (button == null) continue;
                bool interactable = !busy;
                // Writes only on change, so a steady frame leaves the buttons untouched.
                if (button.interactable != interactable) button.interactable = interactable;
            }

            RefreshColumn();
            RefreshPanel(busy);
            SyncFields();
        }

        void RefreshColumn()
        {
            // The platform name is read through a second lookup; with no service it falls back to
            // an empty string.
            string line = SteamOnline
                ? Loc.T("menu.steam_on", ServiceLocator.TryGet<IPlatformService>(out var platform)
                    ? platform.PlayerName : string.Empty)
                : Loc.T("menu.steam_off");
            // Text is compared before assigning, while the color is set on every frame.
            if (_steamText.text != line) _steamText.text = line;
            _steamText.color = SteamOnline
                ? new Color(0.7f, 1f, 0.7f)
                : new Color(1f, 0.75f, 0.6f);

            bool showReturn = _menu.CanReturnToLast;
            if (_returnButton.gameObject.activeSelf != showReturn)
                _returnButton.gameObject.SetActive(showReturn);
            if (showReturn)
            {
                string label = _menu.ReturnLabel;
                if (_returnLabel.text != label) _returnLabel.text = label;
            }
        }

        void RefreshPanel(bool busy)
        {
            // For example, friends section, online, no status, not busy gives "0|True||False|"
            // plus the lobby's own key; any change in section, online state, status text, busy
            // flag or lobby state gives a new key and a full rebuild, otherwise the panel is left
            // as it is.
            string key = $"{(int)_section}|{SteamOnline}|{_menu.Status}|{busy}|"
                + (_section == Section.Friends && _lobby != null ? _lobby.StateKey() : string.Empty);
            if (key == _panelKey) return;
            _panelKey = key;

            _panelTitle.text = _section == Section.Friends
                ? Loc.T("menu.section.friends") : Loc.T("menu.section.direct");

            MenuWidgets.Clear(_panelContent);
            // Clear removes the old address input, so the reference is dropped; only BuildDirect
            // sets it again, and in the friends section SyncFields skips it.
            _addressField = null;

            if (_section == Section.Friends)
                BuildFriends();
            else
                BuildDirect();

            // The status line always goes after the section's own content.
            if (!string.IsNullOrEmpty(_menu.Status))
                MenuWidgets.Box(_panelContent, "Status", _menu.Status);

            // Includes inactive children and buttons the lobby built; because busy is part of the
            // key, this runs again whenever busy flips.
            foreach (var button in _panelContent.GetComponentsInChildren<Button>(true))
                button.interactable = !busy;
        }

        void SyncFields()
        {
            // Focused fields are never overwritten, so typing is not replaced mid-edit, while
            // changes made elsewhere, such as a sanitized name, still reach the field.
            if (_nameField != null && !_nameField.isFocused)
                if (_nameField.text != (_menu.PlayerName ?? string.Empty))
                    _nameField.text = _menu.PlayerName ?? string.Empty;

            if (_addressField != null && !_addressField.isFocused)
                if (_addressField.text != (_menu.Address ?? string.Empty))
                    _addressField.text = _menu.Address ?? string.Empty;
        }

        void BuildFriends()
        {
            // When offline, the section only explains this and offers a button that switches to
            // direct connect.
            if (!SteamOnline)
            {
                MenuWidgets.Box(_panelContent, "SteamUnavailable",
                    Loc.T("menu.steam_unavailable"));
                UiBuilder.Button(_panelContent, "ToDirect", Loc.T("menu.play_ip"), () => Show(Section.Direct));
                return;
            }

            if (_lobby == null)
            {
                MenuWidgets.Box(_panelContent, "NotReady", Loc.T("lobby.not_ready"));
                return;
            }

            // The lobby fills the content itself; its StateKey in the panel key decides when this
            // runs again.
            _lobby.Build(_panelContent);
        }

        void BuildDirect()
        {
            MenuWidgets.Box(_panelContent, "Hint", Loc.T("menu.direct_hint"));

            UiBuilder.Button(_panelContent, "JoinPublic", Loc.T("menu.play_public"), () =>
            {
                _menu.PlayerName = PlayerNameRules.Sanitize(_menu.PlayerName);
                _menu.JoinPublic();
            });

            UiBuilder.Button(_panelContent, "Host", Loc.T("menu.host"), () =>
            {
                _menu.PlayerName = PlayerNameRules.Sanitize(_menu.PlayerName);
                _menu.Host();
            });

            MenuWidgets.Caption(_panelContent, "AddressCaption", Loc.T("menu.address"));
            _addressField = MenuWidgets.Input(_panelContent, "AddressInput", 64, string.Empty);
            _addressField.text = _menu.Address ?? string.Empty;
            // Each rebuild makes a new field with a new listener, and the old field goes with the
            // cleared content.
            _addressField.onValueChanged.AddListener(value => _menu.Address = value);

            // Join connects to whatever address the field listener last stored in the view.
            UiBuilder.Button(_panelContent, "Join", Loc.T("menu.join"), () =>
            {
                _menu.PlayerName = PlayerNameRules.Sanitize(_menu.PlayerName);
                _menu.Join();
            });
        }
    }
}
