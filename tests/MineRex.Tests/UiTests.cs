using System;
using System.IO;
using System.Linq;
using FishNet.Managing;
using FishNet.Managing.Scened;
using MineRex.Activities;
using MineRex.Core;
using MineRex.Networking;
using MineRex.Player;
using MineRex.Steam;
using MineRex.UI;
using MineRex.Vehicles;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace MineRex.Tests
{
    /// <summary>The menu and the in-world windows as the host's scenes join them, driven by clicks, typing and keys.</summary>
    public abstract class UiTest : AvatarTest
    {
        /// <summary>The one live button of that name (under a window when given).</summary>
        protected static Button ButtonNamed(string name, string under = null) => Named<Button>(name, under);

        protected static T Named<T>(string name, string under = null) where T : Component
            => Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Single(c => c.name == name && (under == null || c.transform.IsChildOf(GameObject.Find(under).transform)));

        /// <summary>Clicks a button as the pointer does (an inactive or disabled one ignores it) and lets a frame run.</summary>
        protected static void Click(string name, string under = null)
        {
            ButtonNamed(name, under).OnPointerClick(new PointerEventData(EventSystem.current));
            Frames(1);
        }

        /// <summary>Selects a text field and types into it.</summary>
        protected static void Type(TMP_InputField field, string text)
        {
            EventSystem.current.SetSelectedGameObject(field.gameObject);
            field.text = text;
            EventSystem.current.SetSelectedGameObject(null);
            Frames(1);
        }

        protected static MainMenuView Menu => Object.FindAnyObjectByType<MainMenuView>();

        /// <summary>The texts of the active labels under a window's root object, joined, to read what it shows.</summary>
        protected static string Shown(string root)
            => string.Join(" | ", GameObject.Find(root).GetComponentsInChildren<TMP_Text>().Select(t => t.text));
    }

    public class MainMenuJobTests : UiTest
    {
        [Fact]
        public void TheMenuShowsItsSectionsAndSoloHostsWithTheTidiedNameAndLoadsTheWorld()
        {
            BootToMenu();
            var screen = Object.FindAnyObjectByType<MainMenuScreen>();
            Assert.True(screen.IsBuilt);
            // Steam is online, so the friends section opens first with a lobby made for it.
            Assert.Equal(MainMenuScreen.Section.Friends, screen.Current);
            Frames(2);
            Assert.Contains(Loc.T("lobby.members", 1), Shown("MainMenuScreen"));
            Click("PlayIp");
            Assert.Equal(MainMenuScreen.Section.Direct, screen.Current);
            Assert.Contains(Loc.T("menu.direct_hint"), Shown("MainMenuScreen"));

            Type(Named<TMP_InputField>("NameInput", "MainMenuScreen"), "  Вася \t Пупкин  ");
            Click("PlaySolo");
            Frames(4);

            Assert.Equal(NetworkMode.Host, Network.Mode);
            Assert.Equal(SceneNames.WorldNew, ActiveScene);
            Assert.True(NetworkPlayer.TryFind(0, out NetworkPlayer player));
            Assert.True(player.IsLocal);
            Assert.Equal("Вася Пупкин", player.PlayerName);
            Assert.Equal(LastSessionRole.Host, LastSessionStore.Current.Role);
        }

        [Fact]
        public void ByIpAnUnreachableAddressShowsTheFailureAndAnEmptyOneJoinsTheDefault()
        {
            BootToMenu();
            Click("PlayIp");
            Type(Named<TMP_InputField>("AddressInput", "MainMenuScreen"), "  203.0.113.10 ");
            Click("Join", "MainMenuScreen");
            Frames(1);
            Assert.Equal(string.Format(Loc.T("menu.connect_failed"), "203.0.113.10"), Menu.Status);
            Assert.Contains(Menu.Status, Shown("MainMenuScreen"));

            NetworkManager host = OtherHost();
            Type(Named<TMP_InputField>("AddressInput", "MainMenuScreen"), "");
            Click("Join", "MainMenuScreen");
            Frames(2);
            Assert.Equal(Loc.T("menu.connected"), Menu.Status);
            Assert.Equal("127.0.0.1", LastSessionStore.Current.Address);
            host.SceneManager.LoadGlobalScenes(new SceneLoadData(SceneNames.WorldNew) { ReplaceScenes = ReplaceOption.All });
            Frames(2);
            Assert.Equal(SceneNames.WorldNew, ActiveScene);
        }

        [Fact]
        public void AfterTheGameClosedInTheWorldReturnHostsAgain()
        {
            BootToMenu();
            Click("PlaySolo");
            Frames(4);
            // The game closes while in the world, then starts again.
            Engine.Reset();
            ServiceLocator.Clear();
            LastSessionStore.Reset();
            BootToMenu();
            Assert.Equal(Loc.T("menu.return_host"), ButtonNamed("Return").GetComponentInChildren<TMP_Text>().text);

            Click("Return");
            Frames(4);
            Assert.Equal(NetworkMode.Host, Network.Mode);
            Assert.Equal(SceneNames.WorldNew, ActiveScene);
        }

        [Fact]
        public void SettingsOpenOverTheMenuWhichWaitsForThemAndQuitEndsTheGame()
        {
            BootToMenu();
            Assert.False(ButtonNamed("Return").gameObject.activeInHierarchy);
            Click("Settings", "MainMenuScreen");
            Assert.True(Object.FindAnyObjectByType<SettingsWindow>().IsOpen);
            Assert.False(ButtonNamed("PlaySolo").interactable);
            Click("Cancel");
            Assert.True(ButtonNamed("PlaySolo").interactable);

            Click("Quit", "MainMenuScreen");
            Assert.True(Engine.HasQuit);
        }

        [Fact]
        public void PublicJoinsTheConfiguredServerAndWhenItsHostLeavesTheMenuReconnectsOnceItIsBack()
        {
            BootToMenu();
            NetworkManager host = OtherHost();
            Click("PlayPublic");
            Frames(2);
            Assert.True(Network.IsClientConnected);
            Assert.Same(host.ServerManager.Clients.Values.Single(), Manager.ClientManager.Connection);
            Assert.Equal("127.0.0.1", LastSessionStore.Current.Address);
            host.SceneManager.LoadGlobalScenes(new SceneLoadData(SceneNames.WorldNew) { ReplaceScenes = ReplaceOption.All });
            Frames(2);

            host.ServerManager.StopConnection(true);
            Frames(3);
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
            Assert.True(Menu.IsReconnecting);
            Assert.Equal(Loc.T("menu.host_left") + " " + Loc.T("menu.reconnect_soon"), Menu.Status);

            OtherHost();
            Seconds(3.2f);
            Assert.True(Network.IsClientConnected);
            Assert.False(Menu.IsReconnecting);
            Assert.Equal(Loc.T("menu.connected"), Menu.Status);
        }
    }

    public class LobbyPanelJobTests : UiTest
    {
        [Fact]
        public void TheOwnerCreatesALobbySeesItsMembersInvitesAndStartsTheGameOverSteamAndAnnouncesItWhereAMembersGameJoins()
        {
            BootToMenu();
            Frames(2);
            var lobby = ServiceLocator.Get<ILobbyService>();
            // The friends section made a lobby on its own; the player leaves it and opens a public one.
            Click("Leave");
            Frames(2);
            Assert.False(lobby.InLobby);
            Click("CreatePublic");
            Frames(2);
            Assert.True(lobby.InLobby && lobby.IsOwner);
            Assert.Contains(" • " + Environment.UserName + Loc.T("lobby.owner_mark"), Shown("MainMenuScreen"));

            Click("Invite");
            Frames(1);
            Assert.Contains(Loc.T("lobby.no_friends"), Shown("MainMenuScreen"));
            Assert.Contains(Loc.T("lobby.no_overlay"), Shown("MainMenuScreen"));
            Click("HideFriends");
            Assert.DoesNotContain(Loc.T("lobby.no_friends"), Shown("MainMenuScreen"));

            Click("Start");
            Frames(4);
            Assert.Equal(NetworkMode.Host, Network.Mode);
            Assert.Equal(NetworkRoute.Steam, LastSessionStore.Current.Route);
            Assert.Equal(SceneNames.WorldNew, ActiveScene);
            Assert.Equal(SteamUser.GetSteamID().m_SteamID.ToString(), lobby.GameAddress);

            // A member's game (another copy here) joins the game the lobby announces over Steam and enters the world.
            var copy = new GameObject("MemberCopy");
            NetworkManager member = copy.AddComponent<NetworkManager>();
            copy.AddComponent<FishySteamworks.FishySteamworks>();
            Assert.True(member.ClientManager.StartConnection(SteamMatchmaking.GetLobbyData(new CSteamID(lobby.LobbyId), SteamLobbyService.HostKey), 0));
            Frames(2);
            Assert.True(member.ClientManager.Started);
            Assert.Contains(SceneNames.WorldNew, member.ClientManager.Connection.Scenes.Select(s => s.name));
            Assert.True(NetworkPlayer.TryFind(member.ClientManager.Connection.ClientId, out _));
        }

        [Fact]
        public void AnInviteShowsAToastYJoinsTheFriendsLobbyAndTheMenuJoinsItsGameOverSteam()
        {
            BootToMenu();
            CSteamID friends = StandInFriend.OpenLobby((SteamLobbyService.HostKey, StandInFriend.Id.m_SteamID.ToString()));
            StandInFriend.InviteToLobby(friends, acceptedInOverlay: false);
            Frames(2);
            var toast = Object.FindAnyObjectByType<InviteToast>();
            Assert.True(toast.IsShown);
            Assert.Equal(Loc.T("invite.toast", StandInFriend.Name), toast.ToastText);

            Press(Key.Y);
            Frames(2);
            var lobby = ServiceLocator.Get<ILobbyService>();
            Assert.False(toast.IsShown);
            Assert.Equal(friends.m_SteamID, lobby.LobbyId);
            Assert.False(lobby.IsOwner);
            // The friend's game is in no process here, so the Steam join the menu starts fails as such.
            Assert.Contains("[Net] Подключаюсь через Steam к " + StandInFriend.Id.m_SteamID + "…", Log);
            Assert.Equal(Loc.T("menu.steam_connect_failed"), Menu.Status);
        }
    }

    public class SettingsWindowJobTests : UiTest
    {
        /// <summary>The row under a setting's caption: a choice's arrows, or its slider.</summary>
        static Transform RowOf(string title)
        {
            TMP_Text caption = Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
                .Single(t => (t.name == "ChoiceTitle" || t.name == "SliderTitle") && t.text.StartsWith(title, StringComparison.Ordinal));
            return caption.transform.parent.GetChild(caption.transform.GetSiblingIndex() + 1);
        }

        static void Choose(string title, int steps)
        {
            for (int i = 0; i < steps; i++) RowOf(title).Find("Next").GetComponent<Button>().OnPointerClick(null);
            Frames(1);
        }

        static void Slide(string title, float value)
        {
            RowOf(title).GetComponent<Slider>().value = value;
            Frames(1);
        }

        static GameSettings Saved => JsonUtility.FromJson<GameSettings>(File.ReadAllText(Path.Combine(Application.persistentDataPath, SettingsService.FileName)));

        [Fact]
        public void EveryTabsValuesAreAppliedAndSavedCancelDropsThemAndDefaultsRestoreTheStart()
        {
            BootToMenu();
            Click("Settings", "MainMenuScreen");
            Choose(Loc.T("settings.resolution"), 1);
            Choose(Loc.T("settings.fullscreen"), 1);
            Choose(Loc.T("settings.fps"), 2);
            Click("Tab1");
            Slide(Loc.T("settings.volume.master"), 0.5f);
            Choose(Loc.T("settings.voice.mode"), 1);
            Click("Tab2");
            Slide(Loc.T("settings.sensitivity"), 2.5f);
            Choose(Loc.T("settings.invert_y"), 1);
            Assert.Contains(Loc.T("settings.keys.in_game_only"), Shown(SettingsWindow.PanelName));
            Click("Tab3");
            Slide(Loc.T("settings.ui_scale"), 1.26f);
            Choose(Loc.T("settings.language"), 1);
            Click("Apply");

            GameSettings saved = Saved;
            Assert.Equal((1280, 720, false), (saved.ResolutionWidth, saved.ResolutionHeight, saved.Fullscreen));
            Assert.Equal(SettingsRules.FpsOptions[2], saved.FpsLimit);
            Assert.Equal((0.5f, VoiceMode.VoiceActivation), (saved.MasterVolume, saved.VoiceMode));
            Assert.Equal((2.5f, true), (saved.MouseSensitivity, saved.InvertY));
            Assert.Equal((1.25f, "en"), (saved.UiScale, saved.Language));
            Assert.Equal((1280, false), (Screen.width, Screen.fullScreen));
            Assert.Equal("Solo", Loc.T("menu.play_solo"));

            Click("Settings", "MainMenuScreen");
            Click("Tab1");
            Slide(Loc.T("settings.volume.master"), 0.1f);
            Click("Cancel");
            Assert.Equal(0.5f, SettingsService.GetOrCreate().Current.MasterVolume);

            Click("Settings", "MainMenuScreen");
            Click("Defaults");
            Click("Apply");
            Assert.Equal(new GameSettings().MasterVolume, Saved.MasterVolume);
            Assert.Equal(Loc.DefaultLanguage, Saved.Language);
        }

        [Fact]
        public void InTheWorldAKeyIsReboundAndEachOtherSpeakerGetsAVolumeAndAMute()
        {
            NetworkPlayer player = HostWithPlayer();
            Guest(out var guest);
            var input = Part<PlayerInputReader>(player);
            int jumps = 0;
            input.JumpPressed += () => jumps++;
            Press(Key.Escape);
            Click("Settings", "Pause");

            Click("Tab1");
            Assert.Contains("Гость", Shown(SettingsWindow.PanelName));
            Named<Slider>("Volume", "Player_" + guest.ClientId).value = 1.5f;
            VoiceRoster roster = VoiceRoster.GetOrCreate();
            Assert.Equal(1.5f, roster.VolumeOf(guest.ClientId));
            Click("Mute", "Player_" + guest.ClientId);
            Assert.True(roster.IsMuted(guest.ClientId));
            Assert.Equal(0f, roster.VolumeOf(guest.ClientId));

            Click("Tab2");
            Click("Rebind", "Key_key.jump");
            Assert.Contains(Loc.T("settings.keys.waiting"), Shown("Key_key.jump"));
            Press(Key.K);
            Frames(10);
            Assert.Contains("K", Shown("Key_key.jump"));
            Click("Apply");
            Click("Resume");
            Press(Key.Space);
            Press(Key.K);
            Assert.Equal(1, jumps);
            Assert.Contains("<Keyboard>/k", Saved.BindingOverrides);
        }
    }

    public class PauseMenuJobTests : UiTest
    {
        [Fact]
        public void EscOpensThePauseMenuWhoseButtonsResumeReturnToSpawnSaveAReportAndLeaveToTheMenu()
        {
            NetworkPlayer player = HostWithPlayer();
            var pause = Object.FindAnyObjectByType<PauseMenu>();
            Press(Key.Escape);
            Assert.True(pause.IsOpen && pause.IsWindowShown);
            Assert.True(UiInputFocus.IsBlocking());
            Click("Resume");
            Assert.False(pause.IsOpen || pause.IsWindowShown || UiInputFocus.IsBlocking());

            PlaceAt(player, new Vector3(30f, 0.9f, 30f));
            Press(Key.Escape);
            Click("Unstuck");
            Frames(3);
            Assert.False(pause.IsOpen);
            Assert.True(Vector3.Distance(Find("PlayerSpawnPoint 0").transform.position, player.transform.position) < 0.1f);

            Press(Key.Escape);
            Click("Report");
            string report = Directory.GetFiles(Path.Combine(DataPath, BugReport.Folder), "*.zip").Single();
            Assert.Equal(Loc.T("pause.report.done", Path.GetFileName(report)), pause.ReportStatus);
            Assert.Contains(pause.ReportStatus, Shown("Pause"));

            Click("Menu");
            Frames(2);
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
            Assert.Equal(NetworkMode.Offline, Network.Mode);
            Assert.False(LastSessionStore.Current.Active);
        }

        [Fact]
        public void ThePauseMenuHidesWhileItsSettingsAreOpenAndEscClosesThemFirstAndQuitEndsTheGame()
        {
            HostWithPlayer();
            var pause = Object.FindAnyObjectByType<PauseMenu>();
            Press(Key.Escape);
            Click("Settings", "Pause");
            Assert.True(Object.FindAnyObjectByType<SettingsWindow>().IsOpen);
            Assert.False(pause.IsWindowShown);
            Press(Key.Escape);
            Assert.False(Object.FindAnyObjectByType<SettingsWindow>().IsOpen);
            Assert.True(pause.IsWindowShown);

            Click("Quit", "Pause");
            Assert.True(Engine.HasQuit);
        }
    }

    public class ActivityHouseJobTests : UiTest
    {
        static ActivityHouseMenu House => Object.FindAnyObjectByType<ActivityHouseMenu>();
        static ActivityRunner Runner => ActivityRunner.All.Single(r => r.name == "TimedTestActivity");

        /// <summary>Walks up to the house, looks at it and presses the interact key.</summary>
        static void OpenHouse(NetworkPlayer player)
        {
            PlaceAt(player, Host.Scenes.ActivityHousePosition + new Vector3(0f, -0.1f, -2f));
            LookAt(player, House.transform.position);
            Press(Key.E);
            Assert.True(House.IsOpen);
        }

        [Fact]
        public void TheHouseOpensThroughTheInteractorListsTheGamesAndTheCardTakesThePlayerIntoTheShownGamesRoom()
        {
            NetworkPlayer player = HostWithPlayer();
            OpenHouse(player);
            Assert.True(UiInputFocus.IsBlocking());
            string shown = Shown("ActivityHouse");
            Assert.Contains("Забег на время", shown);
            Assert.Contains("Пройди как можно больше: очко за каждый метр", shown);
            Assert.Contains(Loc.T("house.status.free"), shown);
            Assert.Equal(Loc.T("house.enter_room"), ButtonNamed("Join", "ActivityHouse").GetComponentInChildren<TMP_Text>().text);

            Click("Join", "ActivityHouse");
            Frames(40, 0.05f);
            Assert.True(Runner.IsLocalParticipant);
            Assert.False(House.IsOpen);
            Assert.False(UiInputFocus.IsBlocking());
        }

        [Fact]
        public void InAGameWithoutARoomThePlayerSignsUpTheHostStartsAndStopsReadyStartsItAndThePlayerLeaves()
        {
            NetworkPlayer player = HostWithPlayer();
            Object.Destroy(Runner.GetComponent<ActivityRoom>());
            OpenHouse(player);
            Click("Join", "ActivityHouse");
            Seconds(0.2f);
            Assert.True(Runner.IsLocalParticipant);
            Assert.Equal(Loc.T("house.leave"), ButtonNamed("Join", "ActivityHouse").GetComponentInChildren<TMP_Text>().text);

            Click("Start", "ActivityHouse");
            Frames(2);
            Assert.Equal(ActivityState.Countdown, Runner.State);
            // A game of the player's own starting closes the window.
            Assert.False(House.IsOpen);
            OpenHouse(player);
            Assert.Equal(Loc.T("house.stop"), ButtonNamed("Start", "ActivityHouse").GetComponentInChildren<TMP_Text>().text);
            Click("Start", "ActivityHouse");
            Seconds(0.2f);
            Assert.Equal(ActivityState.Idle, Runner.State);

            Click("Join", "ActivityHouse");
            Seconds(0.2f);
            Click("Ready", "ActivityHouse");
            Frames(2);
            Assert.True(Runner.IsLocalReady);
            Assert.Equal(ActivityState.Countdown, Runner.State);
            OpenHouse(player);
            Click("Join", "ActivityHouse");
            Seconds(0.2f);
            Assert.False(Runner.IsLocalParticipant);
            Press(Key.Escape);
            Assert.False(House.IsOpen);
            Assert.False(Object.FindAnyObjectByType<PauseMenu>().IsOpen);
        }

        /// <summary>A guest signs up for the game without its room and gets it running alone.</summary>
        void GuestRunsTheGame()
        {
            Object.Destroy(Runner.GetComponent<ActivityRoom>());
            Guest(out var guest);
            using (FishNet.Object.Delegating.RpcCaller.SpeakFor(guest)) { Runner.RequestJoin(); Runner.RequestToggleReady(); }
            Frames(60, 0.1f);
            Assert.Equal(ActivityState.Running, Runner.State);
        }

        [Fact]
        public void AnotherPlayersRunningGameIsWatchedFromTheHouse()
        {
            NetworkPlayer player = HostWithPlayer();
            GuestRunsTheGame();
            OpenHouse(player);
            Assert.Equal(Loc.T("house.spectate"), ButtonNamed("Join", "ActivityHouse").GetComponentInChildren<TMP_Text>().text);
            Click("Join", "ActivityHouse");
            Frames(2);
            Assert.True(Runner.IsLocalSpectator);
            Assert.False(House.IsOpen);
        }

        [Fact]
        public void DuringAnotherPlayersResultsASignUpQueuesForTheNextRound()
        {
            NetworkPlayer player = HostWithPlayer();
            GuestRunsTheGame();
            Runner.ServerFinishNow();
            Frames(2);
            OpenHouse(player);
            Assert.Equal(Loc.T("house.join_queue"), ButtonNamed("Join", "ActivityHouse").GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(Loc.T("house.why.results"), House.ReasonText);
            Click("Join", "ActivityHouse");
            Seconds(0.2f);
            Assert.Equal(Loc.T("house.queued"), ButtonNamed("Join", "ActivityHouse").GetComponentInChildren<TMP_Text>().text);
            Assert.Equal(Loc.T("house.why.queued"), House.ReasonText);
            Assert.False(House.CanPressJoin);
            Seconds(7f);
            Assert.True(Runner.IsLocalParticipant);
        }

        /// <summary>A game whose host sets its difficulty, as the log and delivery games do.</summary>
        sealed class HostDifficulty : MonoBehaviour, IActivityDifficulty
        {
            public int Difficulty { get; private set; }
            public bool CanChangeDifficulty => true;
            public bool IsServerInitialized => GetComponent<ActivityRunner>().IsServerInitialized;
            public void RequestCycleDifficulty() => Difficulty = (Difficulty + 1) % 3;
        }

        [Fact]
        public void TheHostCyclesTheDifficultyOfAGameThatHasOne()
        {
            NetworkPlayer player = HostWithPlayer();
            Runner.gameObject.AddComponent<HostDifficulty>();
            OpenHouse(player);
            Assert.Equal(Loc.T("ui.log.difficulty", Loc.T("ui.log.level.0")), ButtonNamed("ChangeDifficulty").GetComponentInChildren<TMP_Text>().text);
            Click("ChangeDifficulty");
            Seconds(0.2f);
            Assert.Equal(1, Runner.GetComponent<IActivityDifficulty>().Difficulty);
            Assert.Equal(Loc.T("ui.log.difficulty", Loc.T("ui.log.level.1")), ButtonNamed("ChangeDifficulty").GetComponentInChildren<TMP_Text>().text);
        }
    }

    public class WorldWindowJobTests : UiTest
    {
        [Fact]
        public void EnterOpensTheChatWhereTheTypedLineIsSentEscClosesItAndTheHistoryFades()
        {
            NetworkPlayer player = HostWithPlayer();
            var chat = Object.FindAnyObjectByType<ChatView>();
            Press(Key.Enter);
            Assert.True(chat.IsOpen && UiInputFocus.IsTyping);
            Frames(3);
            Assert.True(chat.Field.isFocused);
            Type(chat.Field, "  Привет,   всем ");
            Press(Key.Enter);
            Assert.False(chat.IsOpen || UiInputFocus.IsTyping || UiInputFocus.IsBlocking());
            Assert.Equal(player.PlayerName + ": Привет, всем", Lines(Chat).Last());
            Assert.Contains(Lines(Chat).Last(), Shown("Chat"));

            Press(Key.Enter);
            Type(chat.Field, "не отправлю");
            Press(Key.Escape);
            Assert.False(chat.IsOpen);
            Assert.False(Object.FindAnyObjectByType<PauseMenu>().IsOpen);
            Assert.DoesNotContain("не отправлю", string.Join("\n", Lines(Chat)));

            Seconds(13f);
            Assert.Equal(0, chat.VisibleLineCount);
        }

        [Fact]
        public void LookingAtTheHouseShowsItsKeyAndActionInThePrompt()
        {
            NetworkPlayer player = HostWithPlayer();
            var prompt = player.GetComponent<InteractionPromptView>();
            PlaceAt(player, Host.Scenes.ActivityHousePosition + new Vector3(0f, -0.1f, -2f));
            LookAt(player, Host.Scenes.ActivityHousePosition);
            Assert.True(prompt.Hint.IsShown);
            Assert.Contains(">E<", prompt.Hint.Text);
            Assert.EndsWith(" — " + Loc.T("house.prompt"), prompt.Hint.Text);

            LookAt(player, player.transform.position + new Vector3(0f, 5f, -1f));
            Assert.False(prompt.Hint.IsShown);
        }

        [Fact]
        public void TheControlsHintShowsOnArrivalF1OpensTheKeyCardAndF3TogglesTheDebugPanels()
        {
            HostWithPlayer();
            var help = Object.FindAnyObjectByType<ControlsHelp>();
            Assert.True(help.IsHintShown);
            Press(Key.F1);
            Assert.True(help.IsOpen);
            Assert.False(help.IsHintShown);
            string card = Shown("ControlsHelp");
            Assert.Contains(Loc.T("help.group.move").ToUpperInvariant(), card);
            Assert.Contains(Loc.T("key.jump"), card);
            Press(Key.F1);
            Assert.False(help.IsOpen);

            Press(Key.F3);
            Assert.True(DebugPanels.Visible);
            Press(Key.F3);
            Assert.False(DebugPanels.Visible);
        }

        [Fact]
        public void TheOnboardingHintsLeadFromWalkingToTheHouseAndItsMenuToTheTipsAndAreDoneForGood()
        {
            NetworkPlayer player = HostWithPlayer();
            var hints = Object.FindAnyObjectByType<OnboardingHints>();
            Frames(2);
            Assert.Equal(Loc.T("onboarding.move"), hints.HintText);

            // Turns toward the house with the mouse and walks up to it holding W.
            Vector3 from = player.transform.position, to = Host.Scenes.ActivityHousePosition + new Vector3(0f, -0.1f, 2f);
            Turn(Mathf.Atan2(to.x - from.x, to.z - from.z) * Mathf.Rad2Deg);
            Keyboard.current.SetKey(Key.W, true);
            for (int i = 0; i < 300 && Vector3.Distance(player.transform.position, to) > 0.5f; i++) Frames(1);
            Keyboard.current.SetKey(Key.W, false);
            Frames(1);
            Assert.Equal(Loc.T("onboarding.menu"), hints.HintText);

            LookAt(player, Host.Scenes.ActivityHousePosition);
            Press(Key.E);
            Assert.Equal(Loc.T("onboarding.tips"), hints.HintText);
            Press(Key.Escape);
            Seconds(15f);
            Assert.False(hints.IsHintShown);
            Assert.True(SettingsService.GetOrCreate().Current.OnboardingDone);
            Assert.Contains("\"_onboardingDone\": true", File.ReadAllText(Path.Combine(DataPath, SettingsService.FileName)));
        }

        [Fact]
        public void TabOpensThePhoneWithTheClockAndItsCallBringsTheMechanicsCarToThePlayerOnFoot()
        {
            NetworkPlayer player = HostWithPlayer();
            var phone = Object.FindAnyObjectByType<MobilePhone>();
            Press(Key.Tab);
            Assert.True(phone.IsOpen && UiInputFocus.IsBlocking());
            string shown = Shown("MobilePhone");
            Assert.Contains(Loc.T("phone.brand"), shown);
            Assert.Contains(Loc.T("phone.mechanic.ready"), shown);
            Assert.True(ButtonNamed("CallMechanic").interactable);

            // The call goes to the car's mechanic, who brings it beside the player; here his reply comes within the click.
            Click("CallMechanic");
            Assert.Contains(Loc.T("phone.mechanic.delivered") + "\n" + Loc.T("phone.mechanic.wait", 20), Shown("MobilePhone"));
            Assert.False(ButtonNamed("CallMechanic").interactable);
            Assert.InRange(Vector3.Distance(player.transform.position, Find("Priora").transform.position), 7f, 33f);

            Press(Key.Escape);
            Assert.False(phone.IsOpen);
            Assert.False(Object.FindAnyObjectByType<PauseMenu>().IsOpen);
            Press(Key.Tab);
            Click("ClosePhone");
            Assert.False(phone.IsOpen);
        }

        [Fact]
        public void TheUiFontIsPutOnEveryTextAndOnTheImguiSkin()
        {
            BootToMenu();
            Seconds(1.1f);
            TMP_FontAsset font = Resources.Load<TMP_FontAsset>(UiFonts.ResourcePath);
            Assert.All(Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None), t => Assert.Same(font, t.font));
            Assert.Same(font.sourceFontFile, GUI.skin.font);
        }
    }

    public class UiRuleTests : UiTest
    {
        [Fact]
        public void AnEmptyNameBecomesTheDefaultAndALongOneIsCutAtTwentyLetters()
        {
            BootToMenu();
            var name = Named<TMP_InputField>("NameInput", "MainMenuScreen");
            Type(name, new string('Щ', 30));
            Assert.Equal(new string('Щ', PlayerNameRules.MaxLength), Menu.PlayerName);
            Type(name, "  \t ");
            Click("PlaySolo");
            Assert.Equal(PlayerNameRules.DefaultName, PlayerNameStore.Load());
        }

        [Fact]
        public void TheMenuGivesUpReconnectingAfterFourAttemptsWithoutTheHost()
        {
            BootToMenu();
            NetworkManager host = OtherHost();
            Click("PlayPublic");
            Frames(2);
            host.SceneManager.LoadGlobalScenes(new SceneLoadData(SceneNames.WorldNew) { ReplaceScenes = ReplaceOption.All });
            Frames(2);
            host.ServerManager.StopConnection(true);
            Frames(3);

            Seconds(16f);
            Assert.False(Menu.IsReconnecting);
            Assert.Equal(Loc.T("menu.host_left") + " " + Loc.T("menu.reconnect_failed"), Menu.Status);
            Assert.Equal(4, Log.Count(l => l.StartsWith("[Net] Подключаюсь к 127.0.0.1", StringComparison.Ordinal)) - 1);
            Assert.True(ButtonNamed("PlaySolo").interactable);
        }

        [Fact]
        public void AnInviteIsDeclinedWithNIgnoredWhileAWindowHoldsTheKeysAndGoneAfterThirtySeconds()
        {
            BootToMenu();
            var toast = Object.FindAnyObjectByType<InviteToast>();
            var lobby = ServiceLocator.Get<ILobbyService>();
            Frames(2);
            ulong own = lobby.LobbyId;
            CSteamID friends = StandInFriend.OpenLobby();
            StandInFriend.InviteToLobby(friends, acceptedInOverlay: false);
            Frames(2);
            Press(Key.N);
            Assert.False(toast.IsShown);
            Assert.Equal(own, lobby.LobbyId);

            StandInFriend.InviteToLobby(friends, acceptedInOverlay: false);
            Click("Settings", "MainMenuScreen");
            Press(Key.Y);
            Assert.True(toast.IsShown);
            Assert.Equal(own, lobby.LobbyId);
            Click("Cancel");
            Seconds(30f);
            Assert.False(toast.HasOffer || toast.IsShown);
        }

        [Fact]
        public void WhileTheChatIsTypedInItsKeysReachNeitherThePhoneNorTheDebugPanelsNorTheHouse()
        {
            NetworkPlayer player = HostWithPlayer();
            PlaceAt(player, Host.Scenes.ActivityHousePosition + new Vector3(0f, -0.1f, -2f));
            LookAt(player, Host.Scenes.ActivityHousePosition);
            Press(Key.Enter);
            Press(Key.Tab);
            Press(Key.F3);
            Press(Key.E);
            Assert.False(Object.FindAnyObjectByType<MobilePhone>().IsOpen);
            Assert.False(DebugPanels.Visible);
            Assert.False(Object.FindAnyObjectByType<ActivityHouseMenu>().IsOpen);
            Assert.True(Object.FindAnyObjectByType<ChatView>().IsOpen);
        }

        [Fact]
        public void WithoutAMechanicInTheWorldThePhonesCallIsUnavailable()
        {
            HostWithPlayer();
            Object.Destroy(Find("Priora").GetComponent<VehicleMechanic>());
            Frames(1);
            Press(Key.Tab);
            Assert.Contains(Loc.T("phone.mechanic.unavailable"), Shown("MobilePhone"));
            Assert.False(ButtonNamed("CallMechanic").interactable);
        }

        [Fact]
        public void OnboardingHintsStayHiddenWhenTurnedOff()
        {
            BootToMenu();
            GameSettings settings = SettingsService.GetOrCreate().Current.Clone();
            settings.ShowHints = false;
            SettingsService.GetOrCreate().Apply(settings);
            EnterWorld();
            Frames(2);
            Assert.False(Object.FindAnyObjectByType<OnboardingHints>().IsHintShown);
        }

        [Fact]
        public void TheHouseListsEveryRunnerOfTheWorld()
        {
            HostWithPlayer();
            var house = Object.FindAnyObjectByType<ActivityHouseMenu>();
            house.Open();
            Frames(1);
            Assert.Equal(ActivityRunner.All.Count, Object.FindObjectsByType<Button>(FindObjectsSortMode.None).Count(b => b.name.StartsWith("Game ", StringComparison.Ordinal)));
        }
    }
}
