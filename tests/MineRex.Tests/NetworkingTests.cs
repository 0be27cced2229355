/*
 * Drives the game's network session through its service interface and checks the outcome against
 * FishNet's managers, the active scene and captured log output. NetworkTest is the shared base.
 * Its constructor copies every Unity log message into Log and Errors. Its helpers boot to the
 * menu, host into the world, start a second NetworkManager with a Tugboat server on a port, change
 * private config fields by reflection and replay queued teleport RPCs. Job tests run whole flows
 * (hosting, joining, losing the host, chat, the stats panel), waiting a fixed number of frames
 * between steps. Rule tests pin single policies, and two classes exercise PlayerSession and
 * NetworkStatsWindow directly without booting.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object.Delegating;
using FishNet.Transporting.Tugboat;
using MineRex.Core;
using MineRex.Networking;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using UnitySceneManager = UnityEngine.SceneManagement.SceneManager;

namespace MineRex.Tests
{
    /// <summary>
    /// The network session on the single-process FishNet stand-in: this process's server and its
    /// own client; another copy of the game on this machine is a second NetworkManager, and other
    /// players are simulated clients of the server.
    /// </summary>
    public abstract class NetworkTest : PlayerTest
    {
        /// <summary>
        /// Every message Unity logs during the test, in arrival order; tests search it for the
        /// game's own log lines, so rewording one of those lines breaks the matching assertion.
        /// </summary>
        protected readonly List<string> Log = new();
        /// <summary>
        /// Only messages logged as Error or Exception; a flow that ends with Assert.Empty(Errors)
        /// fails on any one of them.
        /// </summary>
        protected readonly List<string> Errors = new();

        protected NetworkTest()
        {
            // Subscribed in the constructor, before anything boots, so messages written while the
            // game starts are captured as well.
            Application.logMessageReceived += (message, _, type) =>
            {
                Log.Add(message);
                if (type == LogType.Error || type == LogType.Exception) Errors.Add(message);
            };
        }

        /// <summary>
        /// These properties look the service up on every access instead of caching it, so they
        /// follow whatever instance the locator holds at that moment, including a voice service a
        /// test registers before entering the world.
        /// </summary>
        protected static INetworkService Network => ServiceLocator.Get<INetworkService>();
        protected static NetworkManager Manager => InstanceFinder.NetworkManager;
        protected static PlayerSession Session => ServiceLocator.Get<PlayerSession>();
        /// <summary>
        /// The cast requires the registered ITextChat to be the TextChat class; tests need its
        /// server-side members and initialisation flags, which the interface does not expose.
        /// </summary>
        protected static TextChat Chat => (TextChat)ServiceLocator.Get<ITextChat>();

        /// <summary>Starts the program and lets it reach the main menu.</summary>
        protected void BootToMenu()
        {
            // Two frames let the boot reach the main menu; several tests later assert the active
            // scene is still MainMenu.
            Boot(DataPath);
            Frames(2);
        }

        /// <summary>Hosts from the menu and takes the session into the world, as the menu's host button does.</summary>
        protected void HostInWorld()
        {
            BootToMenu();
            // StartHost only reports whether the start was accepted; the two frames after it let
            // the server and the host's own client come up before the world load, which only a
            // server may request.
            Assert.True(Network.StartHost());
            Frames(2);
            Assert.True(Network.LoadGlobalScene(SceneNames.WorldNew));
            Frames(1);
        }

        /// <summary>Another copy of the game on this machine hosting on <paramref name="port"/>.</summary>
        protected static NetworkManager OtherHost(ushort port = 7770)
        {
            // A separate GameObject with its own NetworkManager and Tugboat transport, so it
            // listens on its own port independently of the game's manager.
            var copy = new GameObject("OtherCopy");
            NetworkManager manager = copy.AddComponent<NetworkManager>();
            copy.AddComponent<Tugboat>().SetPort(port);
            // Only the server side is started: this manager has no client of its own, so the first
            // client that joins it gets id 0, as the join test checks.
            Assert.True(manager.ServerManager.StartConnection());
            Frames(1);
            return manager;
        }

        /// <summary>Another copy of the game hosting on <paramref name="port"/>, in the world.</summary>
        protected static NetworkManager OtherHostInWorld(ushort port = 7770)
        {
            NetworkManager manager = OtherHost(port);
            // ReplaceScenes All unloads every scene this manager had loaded in favour of WorldNew.
            manager.SceneManager.LoadGlobalScenes(new SceneLoadData(SceneNames.WorldNew) { ReplaceScenes = ReplaceOption.All });
            Frames(1);
            return manager;
        }

        /// <summary>Sets a serialized field of the game's NetworkConfig, as its asset would.</summary>
        protected static void Configure(string field, object value)
        {
            NetworkRoot root = Object.FindAnyObjectByType<NetworkRoot>();
            // Reads the private _config object from the first NetworkRoot found, then overwrites
            // one of its private fields. GetField returns null for a misspelt name, so a wrong
            // name ends in a NullReferenceException instead of a silent no-op. The new value takes
            // effect at the next start call, as the port test shows by connecting only after
            // setting _port.
            object config = typeof(NetworkRoot).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(root);
            typeof(NetworkConfig).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(config, value);
        }

        /// <summary>
        /// A simulated guest's game takes the teleports the server sent it, as the guest's own game
        /// runs them: its avatar arrives there, the pose the server then hears from it.
        /// </summary>
        protected static void Arrive(NetworkConnection guest)
        {
            // Each queued entry deconstructs into the target object, an ignored second element and
            // the RPC's argument array. args[0] is skipped; the second and third arguments go to
            // the avatar's private TeleportLocal, which is the call the guest's own game runs on
            // receipt.
            foreach ((object avatar, _, object[] args) in guest.TargetRpcs.Where(r => r.Method == "TargetTeleport"))
                avatar.GetType().GetMethod("TeleportLocal", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(avatar, new[] { args[1], args[2] });
            // Removal comes after the loop because changing a List during foreach throws. Clearing
            // the entries also stops a later Arrive from replaying the same teleports, while RPCs
            // of other methods stay queued.
            guest.TargetRpcs.RemoveAll(r => r.Method == "TargetTeleport");
        }

        /// <summary>Turns the local player's view by <paramref name="degrees"/> with the mouse.</summary>
        protected static void Turn(float degrees)
        {
            // Inverts the camera's look scale of 0.09 degrees per pixel times mouse sensitivity,
            // so one frame of this delta turns by exactly the requested angle. At sensitivity 1,
            // Turn(90) sets a delta of 90 / 0.09 = 1000 pixels. A sensitivity of 0 would divide by
            // zero.
            Mouse.current.delta.SetValue(new Vector2(degrees / (0.09f * SettingsService.GetOrCreate().Current.MouseSensitivity), 0f));
            Frames(1);
        }

        protected static string ActiveScene => UnitySceneManager.GetActiveScene().name;

        /// <summary>
        /// Flattens the chat history into the strings its lines describe, so a whole transcript can
        /// be compared with a single Assert.Equal.
        /// </summary>
        protected static string[] Lines(ITextChat chat) => chat.History.Select(l => l.Describe()).ToArray();
    }

    public class NetworkJobTests : NetworkTest
    {
        /// <summary>
        /// Client id 0 is the host's own client and id 1 the first simulated guest; both the
        /// scene-presence events and RemoteClientConnected report them in that order.
        /// </summary>
        [Fact]
        public void HostingStartsTheServerWithItsOwnClientAndTakesEveryoneIntoTheWorld()
        {
            BootToMenu();
            var present = new List<string>();
            // Subscribed before hosting so that the host client's own arrival in WorldNew is
            // recorded; each entry reads as client id, scene name and whether the client was
            // added.
            Manager.SceneManager.OnClientPresenceChangeEnd += e => present.Add($"#{e.Connection.ClientId} {e.Scene.name} {e.Added}");
            var joined = new List<int>();
            // This event also fires for the host's own client, id 0, as the expected list below
            // shows.
            Network.RemoteClientConnected += joined.Add;

            Assert.True(Network.StartHost());
            Assert.Equal(NetworkMode.Host, Network.Mode);
            Frames(2);
            Assert.True(Network.IsServer);
            Assert.True(Network.IsClientConnected);
            // IsLocalClient marks the client running in the same process as the server, which is
            // what distinguishes hosting from joining.
            Assert.True(Manager.ClientManager.Connection.IsLocalClient);

            Assert.True(Network.LoadGlobalScene(SceneNames.WorldNew));
            Frames(1);
            // The guest is added after the world load, yet it is still reported present in
            // WorldNew, so the global scene is also applied to clients that connect later.
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();

            Assert.Equal(SceneNames.WorldNew, ActiveScene);
            Assert.Equal(new[] { "#0 WorldNew True", "#1 WorldNew True" }, present);
            Assert.Equal(new[] { 0, 1 }, joined);
            Assert.Equal(2, Network.ConnectedClientCount);
            // The chat is a network behaviour and must be initialised on both the server and the
            // client side in a host session.
            Assert.True(Chat.IsServerInitialized && Chat.IsClientInitialized);
            Assert.Equal(1, guest.ClientId);
        }

        [Fact]
        public void JoiningAHostOnThisMachineConnectsAndEntersItsWorld()
        {
            BootToMenu();
            NetworkManager host = OtherHost();

            // The other manager listens on 7770, the OtherHost default, and the connect succeeds,
            // so the configured default port matches it.
            Assert.True(Network.StartClient("127.0.0.1"));
            Assert.Equal(NetworkMode.Client, Network.Mode);
            Frames(1);
            Assert.True(Network.IsClientConnected);
            Assert.False(Network.IsServer);
            NetworkConnection me = Manager.ClientManager.Connection;
            // In this process the server's record of the connection and the client's own
            // connection are the same object; it is client 0 because OtherHost has no client of
            // its own.
            Assert.Same(host.ServerManager.Clients[0], me);
            Assert.False(me.IsLocalClient);
            // The exact connect log text is asserted, so changing that message's wording breaks
            // this line.
            Assert.Contains("[Net] Клиент: подключён к серверу, мой id #0.", Log);

            // The load starts after the client is in, so this checks that a global-scene load
            // reaches an already connected client; two frames let it arrive.
            host.SceneManager.LoadGlobalScenes(new SceneLoadData(SceneNames.WorldNew) { ReplaceScenes = ReplaceOption.All });
            Frames(2);
            Assert.Equal(new[] { SceneNames.WorldNew }, me.Scenes.Select(s => s.name));
            Assert.True(Chat.IsClientInitialized);
        }

        [Fact]
        public void AJoinToAnUnreachableAddressEndsAsAConnectFailure()
        {
            BootToMenu();
            var reasons = new List<NetworkDisconnectReason>();
            Network.Disconnected += reasons.Add;

            // Nothing answers at this address. StartClient still returns true because it only
            // reports that the attempt began; the failure arrives one frame later through
            // Disconnected.
            Assert.True(Network.StartClient("203.0.113.10"));
            Frames(1);

            // Exactly one event: a failed connect raises ConnectFailed only, not a second reason
            // for the client stopping.
            Assert.Equal(new[] { NetworkDisconnectReason.ConnectFailed }, reasons);
            Assert.Equal(NetworkDisconnectReason.ConnectFailed, Network.LastDisconnectReason);
            Assert.Equal(NetworkMode.Offline, Network.Mode);
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
        }

        [Fact]
        public void WhenTheHostLeavesTheClientStopsAndReturnsToTheMenu()
        {
            BootToMenu();
            NetworkManager host = OtherHostInWorld();
            Network.StartClient("127.0.0.1");
            Frames(1);
            // Subscribed only after the connect, so the list holds just the reasons raised by the
            // host leaving.
            var reasons = new List<NetworkDisconnectReason>();
            Network.Disconnected += reasons.Add;

            // The true argument asks FishNet to send the disconnect to clients as the server
            // stops.
            host.ServerManager.StopConnection(true);
            Frames(1);

            // Within one frame the client reports the server's stop as HostLeft, leaves network
            // mode and returns to the menu.
            Assert.Equal(new[] { NetworkDisconnectReason.HostLeft }, reasons);
            Assert.Equal(NetworkMode.Offline, Network.Mode);
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
        }

        [Fact]
        public void TheRosterDropsPlayersWhoseClientsLeftAndEmptiesWhenTheSessionEnds()
        {
            HostInWorld();
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();
            // Each player's avatar enters itself in the roster.
            Session.Set(0, "Хост", isLocal: true);
            Session.Set(guest.ClientId, "Гость", isLocal: false);

            // Disconnect(true) drops the guest. The check waits 61 frames, just over a second at
            // the 60 frames per second that Seconds assumes, so the roster is not expected to
            // update in the same frame.
            guest.Disconnect(true);
            Frames(61);
            Assert.Equal(new[] { "Хост" }, Session.Players.Select(p => p.Name));

            // Stop clears the roster right away: no frame passes before the check.
            Network.Stop();
            Assert.Empty(Session.Players);
        }

        [Fact]
        public void ChatLinesReachEveryoneNormalisedWithTheSendersNameAndJoinsAndLeaves()
        {
            // Saved before hosting so the host's avatar takes this name and the join line and
            // message carry it.
            PlayerNameStore.Save("Хост");
            HostInWorld();
            var received = new List<ChatLine>();
            // Subscribed after HostInWorld, so the host's own join line is in History but never
            // reaches received. That is why five lines are expected but only four events.
            Chat.Received += received.Add;

            // The expected text shows the normalisation. Leading and trailing whitespace is
            // dropped, and the inner run of spaces and newline becomes one space. The angle
            // brackets are replaced by single guillemets, so the tags print as text instead of
            // styling the line.
            Chat.Send("  привет \n  <b>всем</b> ");
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();
            Session.Set(guest.ClientId, "Гость", isLocal: false);
            // Inside the using block the chat call counts as sent from the guest's connection, so
            // the line carries the name Session holds for that id.
            using (RpcCaller.SpeakFor(guest)) Chat.Send("здравствуйте");
            guest.Disconnect(true);
            Frames(61);

            Assert.Equal(new[]
            {
                "Хост зашёл в игру",
                "Хост: привет ‹b›всем‹/b›",
                "Гость зашёл в игру",
                "Гость: здравствуйте",
                "Гость вышел из игры",
            }, Lines(Chat));
            Assert.Equal(4, received.Count);
        }

        [Fact]
        public void NetworkStatsDescribeTheSessionAndAreLoggedWhileItRunsUnderTheDebugHud()
        {
            HostInWorld();
            var diagnostics = ServiceLocator.Get<NetworkDiagnostics>();
            // Turning the debug panels on is what makes the stats panel draw and the periodic
            // stats line appear in the log, as checked below.
            DebugPanels.Visible = true;

            // Sixty frames fill the first measuring window, so Describe has values. It reads 60
            // FPS with the worst frame also 60, so every frame counted was the same length.
            Frames(60);
            Assert.StartsWith("хост, FPS 60 (худший кадр 60)", diagnostics.Describe());
            // One player, because only the host client is connected; the object count is read live
            // from the server's spawned set rather than fixed.
            Assert.EndsWith($"пинг 0 мс, игроков 1, объектов {Manager.ServerManager.Objects.Spawned.Count}", diagnostics.Describe());

            // 3600 frames are one minute at 60 frames per second; by then the stats line must have
            // been written to the log at least once.
            Frames(60 * 60);
            Assert.Contains(Log, l => l.StartsWith("[Net] Стат: хост, FPS 60"));
            Assert.Contains(GUI.DrawnThisFrame, t => t.StartsWith("Сеть: "));
            // The panel draws exactly the string Describe returns, not a separately formatted
            // copy.
            Assert.Contains(diagnostics.Describe(), GUI.DrawnThisFrame);

            int spawned = Manager.ServerManager.Objects.Spawned.Count;
            // The stress-test button spawns 15 networked objects within a single frame, which the
            // spawned count confirms.
            GUI.Click("Стресс-тест: +15 ящиков");
            Frames(1);
            Assert.Equal(spawned + 15, Manager.ServerManager.Objects.Spawned.Count);

            // The panel's exit button ends the session and loads the menu within two frames, and
            // no error may have been logged during the whole run.
            GUI.Click("Выйти в меню");
            Frames(2);
            Assert.Equal(NetworkMode.Offline, Network.Mode);
            Assert.Equal(SceneNames.MainMenu, ActiveScene);
            Assert.Empty(Errors);
        }
    }

    public class NetworkSessionRuleTests : NetworkTest
    {
        [Fact]
        public void OutsideBatchModeAClientDialsTheConfigPortNotTheDedicatedPinnedOne()
        {
            BootToMenu();
            // The other copy listens on the port pinned for batch mode, not on the configured
            // port.
            OtherHostInWorld(FishNetNetworkService.BatchModePort);

            // Outside batch mode the client dials the configured port, where nothing listens, so
            // the attempt fails.
            Network.StartClient("localhost");
            Frames(1);
            Assert.Equal(NetworkDisconnectReason.ConnectFailed, Network.LastDisconnectReason);

            // Once the config's private port equals the pinned one, the same call reaches the
            // other copy; the config is therefore read at each start, not only at boot.
            Configure("_port", FishNetNetworkService.BatchModePort);
            Network.StartClient("localhost");
            Frames(1);
            Assert.True(Network.IsClientConnected);
        }

        [Fact]
        public void AJoinOverSteamNeedsASteamIdAndARouteNeedsATransport()
        {
            BootToMenu();

            // The Steam route needs the host's Steam id, so a host name is refused before any
            // connection is attempted, and the log quotes the rejected text.
            Assert.False(Network.StartClient("localhost", NetworkRoute.Steam));
            // With this transport index no transport is found for the Direct route, so hosting
            // over it is refused.
            Configure("_directTransportIndex", 2);
            Assert.False(Network.StartHost(NetworkRoute.Direct));

            // Neither refusal leaves the service in a half-started mode: it stays Offline.
            Assert.Equal(NetworkMode.Offline, Network.Mode);
            Assert.Contains(Log, l => l.Contains("нужен SteamID хоста, а не «localhost»"));
            Assert.Contains(Log, l => l.Contains("нет транспорта для маршрута Direct"));
        }

        [Fact]
        public void ARunningSessionRefusesAnotherStartUntilStoppedAndStoppingReportsNoDisconnect()
        {
            BootToMenu();
            var reasons = new List<NetworkDisconnectReason>();
            Network.Disconnected += reasons.Add;
            // This first attempt fails one frame later with ConnectFailed, leaving the service
            // Offline with the reason recorded.
            Network.StartClient("203.0.113.10");
            Frames(1);

            // An accepted start clears the last reason back to None straight away.
            Assert.True(Network.StartHost());
            Assert.Equal(NetworkDisconnectReason.None, Network.LastDisconnectReason);
            Frames(2);
            // While a session runs, every kind of start returns false instead of replacing it.
            Assert.False(Network.StartHost());
            Assert.False(Network.StartClient("127.0.0.1"));
            Assert.False(Network.StartDedicated());

            // Stop is a deliberate end: it goes Offline without raising Disconnected, so reasons
            // still holds only the earlier connect failure.
            Network.Stop();
            Assert.Equal(NetworkMode.Offline, Network.Mode);
            Assert.False(Network.IsServer);
            Assert.Equal(new[] { NetworkDisconnectReason.ConnectFailed }, reasons);
            Assert.True(Network.StartHost());
        }

        [Fact]
        public void ADedicatedStartThatFailsCanBeRetried()
        {
            BootToMenu();
            // The other copy holds port 7770, so the dedicated server cannot bind it.
            NetworkManager other = OtherHostInWorld();

            // The failed start returns false, logs the port and leaves the service Offline, so a
            // retry is possible.
            Assert.False(Network.StartDedicated());
            Assert.Equal(NetworkMode.Offline, Network.Mode);
            Assert.Contains(Log, l => l.Contains("Не удалось запустить выделенный сервер на порту 7770"));

            other.ServerManager.StopConnection(true);
            // With the port released the same call succeeds; a dedicated server runs no client of
            // its own, so IsClientConnected stays false.
            Assert.True(Network.StartDedicated());
            Frames(1);
            Assert.True(Network.IsServer);
            Assert.False(Network.IsClientConnected);
        }

        [Fact]
        public void OnlyTheServerLoadsTheWorldForEveryone()
        {
            BootToMenu();

            // From the menu this process is not a server, so the load is refused and logged, and
            // the scene does not change.
            Assert.False(Network.LoadGlobalScene(SceneNames.WorldNew));
            Frames(1);

            Assert.Equal(SceneNames.MainMenu, ActiveScene);
            Assert.Contains(Log, l => l.Contains("Сцену WorldNew может загрузить только сервер"));
        }

        [Fact]
        public void ASecondNetworkRootGivesWayToTheFirst()
        {
            BootToMenu();
            INetworkService first = Network;

            // A second root added at run time is removed within a frame, and the service
            // registered by the first root stays the one the locator returns.
            new GameObject("NetworkRoot (2)").AddComponent<NetworkRoot>();
            Frames(1);

            Assert.Single(Object.FindObjectsByType<NetworkRoot>(FindObjectsSortMode.None));
            Assert.Same(first, Network);
        }
    }

    public class PlayerSessionRuleTests
    {
        [Fact]
        public void ARenameKeepsLocalityOnlyRealChangesNotifyAndMostFallsIsTheEarliestLeader()
        {
            // A plain instance with no boot, so the roster and its Changed event are tested on
            // their own.
            var session = new PlayerSession();
            int changes = 0;
            session.Changed += () => changes++;

            // First entry: change 1.
            session.Set(0, "Хост", isLocal: true);
            // Same id and name with isLocal false: not counted as a change, and the player stays
            // local, so a later Set cannot clear locality.
            session.Set(0, "Хост", isLocal: false);
            // A rename is a real change: 2.
            session.Set(0, "Хозяин", isLocal: false);
            // A new player: 3.
            session.Set(1, "Гость", isLocal: false);
            // With no falls recorded there is no leader, and MostFalls returns null.
            Assert.Null(session.MostFalls());
            // Player 1 reaches two falls first (change 4), then player 0 ties (change 5). Setting
            // the same count again is not a change, so the total stays 5.
            session.SetFalls(1, 2);
            session.SetFalls(0, 2);
            session.SetFalls(0, 2);

            Assert.True(session.Players[0].IsLocal);
            Assert.Equal("Хозяин", session.Players[0].Name);
            // On a tie the player listed first in the roster wins, here id 0, although id 1
            // reached two falls earlier.
            Assert.Equal("Хозяин", session.MostFalls().Name);
            Assert.Equal(5, changes);
        }
    }

    public class TextChatRuleTests : NetworkTest
    {
        [Fact]
        public void EachSenderMaySendFiveLinesInFiveSecondsAtMostOneIn0_4Seconds()
        {
            HostInWorld();
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();

            // At time zero this line is accepted. The next one in the same frame is under 0.4 s
            // after it and is dropped. The guest's line is accepted because the limits are kept
            // per sender.
            Chat.Send("раз");
            Chat.Send("слишком быстро");
            using (RpcCaller.SpeakFor(guest)) Chat.Send("гость");
            for (int i = 2; i <= 6; i++)
            {
                Frames(30);
                Chat.Send("строка " + i);
            }
            // 160 more frames reach about 5.17 s, past five seconds after the first accepted line,
            // which frees room for the next one.
            Frames(160);
            Chat.Send("снова можно");
            // A line of only whitespace normalises to nothing and is not added.
            Chat.Send(" \n ");

            // Only player lines are compared; join and system lines sit in the same History.
            Assert.Equal(new[] { "раз", "гость", "строка 2", "строка 3", "строка 4", "строка 5", "снова можно" },
                Chat.History.Where(l => l.Kind == ChatKind.Player).Select(l => l.Text));
        }

        [Fact]
        public void HistoryKeepsTheLast50LinesAndSystemLinesComeOnlyFromTheServer()
        {
            HostInWorld();
            TextChat chat = Chat;

            // Sixty system lines go into a history of TextChat.HistorySize lines (50). The oldest
            // ten drop off, so the first line kept is #11 and the last #60.
            for (int i = 1; i <= 60; i++) chat.ServerSystem("place.idle", "#" + i);
            Assert.Equal(TextChat.HistorySize, chat.History.Count);
            Assert.Equal(ChatKind.System, chat.History[0].Kind);
            Assert.Equal("#11", chat.History[0].Text);
            Assert.Equal("#60", chat.History[^1].Text);

            // After Stop this process is no longer a server, so ServerSystem adds nothing.
            Network.Stop();
            chat.ServerSystem("place.idle", "после");
            Assert.DoesNotContain(chat.History, l => l.Text == "после");
        }
    }

    public class NetworkStatsWindowRuleTests
    {
        [Fact]
        public void AWindowAveragesFramesAndBytesAndTakesTheWorstFrame()
        {
            // A window half a second long.
            var window = new NetworkStatsWindow(0.5f);
            // 1024 bytes for the server side and 512 for the client side, counted in the current
            // window.
            window.AddReceived(1024, 512);

            // 0.125 s out of 0.5: the window is not full yet, so AddFrame returns false.
            Assert.False(window.AddFrame(0.125f));
            // 0.125 + 0.375 = 0.5 s closes the window and publishes Last. Two frames in 0.5 s
            // average 4 fps, and the slowest frame gives 1 / 0.375 ≈ 2.67 fps. The bytes become
            // 1024 / 0.5 = 2048 B/s = 2 KB/s for the server and 512 / 0.5 = 1 KB/s for the client.
            Assert.True(window.AddFrame(0.375f));
            Assert.Equal(4f, window.Last.AverageFps);
            Assert.Equal(1f / 0.375f, window.Last.WorstFps);
            Assert.Equal(2f, window.Last.ServerKilobytesPerSecond);
            Assert.Equal(1f, window.Last.ClientKilobytesPerSecond);
            // The next window starts from nothing.
            Assert.False(window.AddFrame(0.25f));
        }
    }
}
