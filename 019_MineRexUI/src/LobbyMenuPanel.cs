/*
 * Builds the lobby section of the connect screen and drives lobby actions from it. Update resolves
 * the lobby service lazily and subscribes to its failure and game-start events. A non-owner whose
 * lobby announces a game joins it through the main menu view. Build turns the current lobby state
 * into widgets under a given container. StateKey folds every value Build reads into one string, so
 * two equal keys mean an identical layout; it also refreshes the online-friends list, at most
 * every 3 seconds, while that list is open. Starting a game goes through the view's host path,
 * then the lobby is told about it.
 */
using System.Collections.Generic;
using System.Text;
using MineRex.Core;
using MineRex.UiKit;
using TMPro;
using UnityEngine;

namespace MineRex.UI
{
    /// <summary>
    ///     Панель лобби на экране подключения (документ 9): создание лобби,
    ///     «позвать ещё», лидер стартует игру.
    /// </summary>
    public sealed class LobbyMenuPanel : MonoBehaviour
    {
        /// <summary>
        /// Caps the friends scroll list. Each friend adds 60 units until the cap is reached.
        /// </summary>
        private const float FriendsListHeight = 240f;
        private const float FriendsRefreshSeconds = 3f;
        /// <summary>
        /// Hosting and joining both go through this view. If it is unassigned, Start and joining an
        /// announced game do nothing.
        /// </summary>
        [Tooltip("Главное меню: им запускаются хост и подключение (общий путь с кнопками меню)")]
        [SerializeField] private MainMenuView _menu;
        private ILobbyService _lobby;
        private string _message;
        /// <summary>
        /// Remembers a create request made before the service was available; TryCreateWanted acts
        /// on it later.
        /// </summary>
        private bool _wantLobby;
        private bool _showFriends;
        private float _friendsRefreshAt;
        private static string NoServiceText => Loc.T("lobby.not_ready");
        private static string OwnerMark => Loc.T("lobby.owner_mark");
        private static string StartGameText => Loc.T("lobby.start");
        private static string WaitHostText => Loc.T("lobby.wait_host");
        private static string GameRunningText => Loc.T("lobby.game_running");
        private static string FriendsTitleText => Loc.T("lobby.friends_title");
        private static string NoFriendsText => Loc.T("lobby.no_friends");
        private static string InvitePrefix => Loc.T("lobby.invite_prefix");
        private static string HideFriendsText => Loc.T("lobby.hide_friends");

        /// <summary>
        /// Once the service is bound, Update only retries a pending create request.
        /// </summary>
        private void Update()
        {
            if (_lobby != null)
            {
                TryCreateWanted();
                return;
            }

            if (!ServiceLocator.TryGet(out _lobby))
                return;
            _lobby.Failed += OnFailed;
            _lobby.GameStarted += OnGameStarted;
            // A game announced before this panel bound to the service would miss the GameStarted
            // event, so a non-owner joins the existing address right away.
            if (!string.IsNullOrEmpty(_lobby.GameAddress) && !_lobby.IsOwner)
                OnGameStarted(_lobby.GameAddress);
        }

        private void OnGameStarted(string address)
        {
            // The running-game message is shown only when JoinVia reports success.
            if (_menu != null && _menu.JoinVia(address, NetworkRoute.Steam))
                _message = GameRunningText;
        }

        private void OnDestroy()
        {
            if (_lobby != null)
            {
                _lobby.Failed -= OnFailed;
                _lobby.GameStarted -= OnGameStarted;
            }
        }

        private void OnFailed(string message) => _message = message;
        public bool IsReady => _lobby != null && _lobby.IsAvailable;
        public bool InLobby => _lobby != null && _lobby.InLobby;

        public void EnsureLobbyWhenReady()
        {
            _wantLobby = true;
            TryCreateWanted();
        }

        private void TryCreateWanted()
        {
            // The request is consumed as soon as the service is available, even if the player is
            // already in a lobby; in that case nothing is created.
            if (!_wantLobby || _lobby == null || !_lobby.IsAvailable)
                return;
            _wantLobby = false;
            if (!_lobby.InLobby)
            {
                _message = null;
                // This is the same call the CreateFriends button makes.
                _lobby.Create(true);
            }
        }

        public string StateKey()
        {
            // Example key: "P: N|in|True|wait|A*|B||False", meaning in a lobby as owner, no game
            // yet, members A (owner) and B, no message, friends list closed.
            StringBuilder key = new StringBuilder(DescribePlatform());
            key.Append('|').Append(_lobby == null ? "none" : _lobby.InLobby ? "in" : "out");
            if (_lobby != null)
            {
                key.Append('|').Append(_lobby.IsOwner).Append('|')
                    .Append(string.IsNullOrEmpty(_lobby.GameAddress) ? "wait" : "game");
                foreach (LobbyMember member in _lobby.Members)
                    key.Append('|').Append(member.Name).Append(member.IsOwner ? "*" : string.Empty);
            }

            // A null message appends nothing, so the key still has its separator.
            key.Append('|').Append(_message).Append('|').Append(_showFriends);
            if (_showFriends)
            {
                // The key is also where the friends list is polled. A refresh that changes the
                // online names changes the key.
                if (Time.unscaledTime >= _friendsRefreshAt)
                    RefreshFriends();
                foreach (PlatformFriend friend in _onlineFriends)
                    key.Append('|').Append(friend.Name);
            }

            return key.ToString();
        }

        public void Build(RectTransform content)
        {
            MenuWidgets.Box(content, "Platform", DescribePlatform());
            if (_lobby == null)
            {
                MenuWidgets.Box(content, "NoService", NoServiceText);
                return;
            }

            if (!_lobby.InLobby)
            {
                // Each create button clears the previous message first; the flag chooses a
                // friends-only or public lobby.
                UiBuilder.Button(content, "CreateFriends", Loc.T("lobby.create_friends"), () =>
                {
                    _message = null;
                    _lobby.Create(true);
                });
                UiBuilder.Button(content, "CreatePublic", Loc.T("lobby.create_public"), () =>
                {
                    _message = null;
                    _lobby.Create(false);
                });
            }
            else
            {
                MenuWidgets.Box(content, "Members", Loc.T("lobby.members", _lobby.Members.Count));
                foreach (LobbyMember member in _lobby.Members)
                {
                    TextMeshProUGUI row = UiBuilder.Label(content, "Member", 22f, TextAlignmentOptions.MidlineLeft);
                    row.text = " • " + member.Name + (member.IsOwner ? OwnerMark : string.Empty);
                    row.gameObject.AddComponent<UnityEngine.UI.LayoutElement>().minHeight = 30f;
                }

                // The owner gets Start. Other members see the wait box only until a game address
                // is known.
                if (_lobby.IsOwner)
                    UiBuilder.Primary(UiBuilder.Button(content, "Start", StartGameText, StartGame));
                else if (string.IsNullOrEmpty(_lobby.GameAddress))
                    MenuWidgets.Box(content, "WaitHost", WaitHostText);
                // The list is opened and filled at once, and InviteFriends is also called on the
                // service.
                UiBuilder.Button(content, "Invite", Loc.T("lobby.invite"), () =>
                {
                    _message = null;
                    _showFriends = true;
                    RefreshFriends();
                    _lobby.InviteFriends();
                });
                if (_showFriends)
                    BuildFriends(content);
                UiBuilder.Button(content, "Leave", Loc.T("lobby.leave"), () => _lobby.Leave());
            }

            if (!string.IsNullOrEmpty(_message))
                MenuWidgets.Box(content, "Message", _message);
        }

        /// <summary>Старт игры командой лидера: хост поднимается, остальные пойдут по lobby-message.</summary>
        private void StartGame()
        {
            if (_menu == null)
                return;
            _message = null;
            // The lobby is told about the game only if hosting started and a platform service
            // exists; the host's platform player id is sent as text.
            if (_menu.HostVia(NetworkRoute.Steam) &&
                ServiceLocator.TryGet(out IPlatformService platform))
                _lobby.AnnounceGame(platform.PlayerId.ToString());
        }

        /// <summary>Онлайн-друзья с кнопкой «позвать» (документ 9).</summary>
        private void BuildFriends(RectTransform content)
        {
            MenuWidgets.Box(content, "FriendsTitle",
                _onlineFriends.Count == 0 ? NoFriendsText : FriendsTitleText);
            // Height examples: 0 friends gives min(240, 60) = 60, 2 give 120, and 5 or more give
            // 240.
            RectTransform list = UiBuilder.ScrollList(content, "Friends",
                Mathf.Min(FriendsListHeight, 60f * Mathf.Max(1, _onlineFriends.Count)));
            foreach (PlatformFriend friend in _onlineFriends)
            {
                // The id is copied so each button's callback invites its own friend.
                ulong id = friend.Id;
                UiBuilder.Button(list, "Friend", InvitePrefix + friend.Name, () => _lobby.InviteFriend(id));
            }

            UiBuilder.Button(content, "HideFriends", HideFriendsText,
                () => _showFriends = false);
        }

        private void RefreshFriends()
        {
            // The timer is set before the service lookup, so a missing platform also waits 3
            // seconds. Clearing the list first leaves it empty in that case.
            _friendsRefreshAt = Time.unscaledTime + FriendsRefreshSeconds;
            _onlineFriends.Clear();
            if (!ServiceLocator.TryGet(out IPlatformService platform))
                return;
            foreach (PlatformFriend friend in platform.GetFriends())
                if (friend.IsOnline)
                    _onlineFriends.Add(friend);
        }

        private static string DescribePlatform()
        {
            // Without a platform service, a fixed offline label is shown.
            return ServiceLocator.TryGet(out IPlatformService platform)
                ? platform.Name + ": " + platform.PlayerName
                : "Офлайн";
        }

        /// <summary>
        /// Filled only by RefreshFriends; it holds friends whose IsOnline flag was set at the last
        /// refresh.
        /// </summary>
        private readonly List<PlatformFriend> _onlineFriends = new();
    }
}
