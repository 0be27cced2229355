using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object.Delegating;
using MineRex.Activities;
using MineRex.AutoTest;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.Player;
using MineRex.Vehicles;
using UnityEngine;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The multiplayer autotest as the program starts it with `-batchmode -autotest host`: its
    /// boot hook, the menu's host button and the world, then its scenario against a simulated
    /// client that plays the client process's part (the second process the stand-in can't start).
    /// </summary>
    public class AutoTestJobTests : AvatarTest, IDisposable
    {
        static readonly FieldInfo CommandLine = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
        readonly string[] _commandLine = Environment.GetCommandLineArgs();

        /// <summary>Starts the program with these player arguments, as `dotnet run --project host/MineRex.Host -- ...` does.</summary>
        void Start(params string[] args)
        {
            CommandLine.SetValue(null, new[] { "MineRex.Host.dll" }.Concat(args).ToArray());
            Boot(DataPath);
        }

        void IDisposable.Dispose()
        {
            CommandLine.SetValue(null, _commandLine);
            Dispose();
        }

        string[] Lines => Log.Where(l => l.StartsWith(AutoTestDriver.LogPrefix)).Select(l => l.Substring(AutoTestDriver.LogPrefix.Length)).ToArray();

        bool Said(string line) => Lines.Any(l => l.StartsWith(line));

        /// <summary>The client process's game joining the session, with its player's name.</summary>
        static NetworkConnection Connect()
        {
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();
            Frames(1);
            Assert.True(NetworkPlayer.TryFind(guest.ClientId, out NetworkPlayer player));
            using (RpcCaller.SpeakFor(guest)) Rpc(player, "ServerSetName", "AutoClient", "guid:autoclient");
            return guest;
        }

        static void As(NetworkConnection client, Action request)
        {
            using (RpcCaller.SpeakFor(client)) request();
        }

        /// <summary>The client role's steps (sign-up, rematch vote, leave, late join and spectate,
        /// the room's exit, a drop mid-game and the way back), each when the host's side calls for it;
        /// each frame it hands on the guest whose teleports are to be taken.</summary>
        IEnumerable<NetworkConnection> Client()
        {
            while (!Said("READY")) yield return null;
            NetworkConnection guest = Connect();
            while (!Said("GAMES")) yield return guest;
            ActivityRunner[] games = Lines.First(l => l.StartsWith("GAMES")).Substring(6).Split(',').Select(id => ActivityRunner.All.Single(r => r.ActivityId == id)).ToArray();
            foreach (ActivityRunner runner in games)
            {
                while (!(runner.State == ActivityState.Lobby && runner.Participants.Count >= 1)) yield return guest;
                As(guest, runner.RequestJoin);
                while (!(runner.State == ActivityState.Results && runner.RematchVotes >= 1)) yield return guest;
                As(guest, runner.RequestRematch);
                while (!Said("POS " + runner.ActivityId + " round=2")) yield return guest;
                As(guest, runner.RequestLeave);
                while (runner.Participants.Count > 1) yield return guest;
                As(guest, runner.RequestJoin);
                As(guest, runner.RequestSpectate);
                while (runner.State != ActivityState.Idle) yield return guest;
                ActivityRoom room = runner.GetComponent<ActivityRoom>();
                if (room == null) continue;
                while (!runner.Participants.Contains(guest.ClientId)) yield return guest;
                As(guest, room.RequestExit);
            }
            ActivityRunner first = games[0];
            while (!Said("RECONNECT begin")) yield return guest;
            while (!(first.State == ActivityState.Lobby && first.Participants.Count >= 1)) yield return guest;
            As(guest, first.RequestJoin);
            while (first.State != ActivityState.Running) yield return guest;
            guest.Disconnect(true);
            while (!Said("RECONNECT drop")) yield return null;
            guest = Connect();
            while (!Said("RECONNECT end")) yield return guest;
            guest.Disconnect(true);
        }

        /// <summary>The world's games but the shamans' (its probe needs the dangerous call, which the world's instance has off).</summary>
        static readonly string[] Games = { "delivery", "excavation", "football", "log", "naadym.archery", "naadym.khoomei", "naadym.khuresh", "quiz", "rayon.squat", TimedTestActivity.ActivityId };

        [Fact]
        public void TheHostRolePlaysTheGamesAndTheReconnectWithAClient()
        {
            Start("-batchmode", "-autotest", "host", "-autotest-games", string.Join(",", Games.Take(3)), "-autotest-games", string.Join(",", Games.Skip(3)));
            int frames = 0;
            foreach (NetworkConnection guest in Client())
            {
                if (guest != null) Arrive(guest);
                Frames(1, 0.05f);
                if (Engine.HasQuit || ++frames > 20 * 300) break;
            }
            for (int i = 0; i < 20 * 10 && !Engine.HasQuit; i++) Frames(1, 0.05f);
            string[] lines = Lines;
            Assert.DoesNotContain(lines, l => l.StartsWith("FAIL"));
            Assert.Equal(("GAMES " + string.Join(",", Games), "DONE failures=0", 0), (lines[2], lines.Last(), Engine.ExitCode));
            Assert.All(Games, id => Assert.Contains("GAME end " + id, lines));
            Assert.Contains("RECONNECT back participants=1 session=2 connections=2", lines);
        }

        /// <summary>
        /// The ride's checks before the drive: the cinema's shared preparation status, and the crowd
        /// knocked down with the client in the world. The Animator stand-in plays no controller
        /// states ("Lying") and has no bones, so the crowd's samples fail and the driver, as it does
        /// after any failure, skips the drive.
        /// </summary>
        [Fact]
        public void TheRideChecksTheCinemaAndTheCrowdsFallFirst()
        {
            Start("-batchmode", "-autotest", "host", "-autotest-vehicle");
            NetworkConnection guest = null;
            for (int frames = 0; frames < 20 * 300 && !Engine.HasQuit; frames++)
            {
                if (guest == null && Said("READY")) guest = Connect();
                if (guest != null) Arrive(guest);
                Frames(1, 0.05f);
            }
            string[] lines = Lines;
            Assert.Contains("CINEMAPREP visible=Качаю с YouTube: 42%", lines);
            Assert.Contains(lines, l => l.StartsWith("NPCFALL complete") && l.EndsWith("actors=5"));
            Assert.Equal(new[] { "FAIL NPC визуально встал или повторил падение до окончания нокаута" }, lines.Where(l => l.StartsWith("FAIL")).Distinct());
            Assert.DoesNotContain(lines, l => l.StartsWith("RIDE"));
            Assert.Equal(1, Engine.ExitCode);
        }

        [Fact]
        public void WithoutBatchModeTheAutotestOnlyWarns()
        {
            Start("-autotest", "host");
            Frames(5);
            Assert.Equal(new[] { "-autotest работает только с -batchmode (изоляция настроек и порт тестов)." }, Lines);
            Assert.Null(UnityEngine.Object.FindAnyObjectByType<AutoTestDriver>());
        }

        /// <summary>
        /// The client role against another copy of the game hosting on this machine: the menu's join
        /// reaches it and its world, but that copy is a bare server here, with no game to spawn the
        /// client's player, so the driver gives up after its connect timeout and quits with a failure.
        /// </summary>
        [Fact]
        public void TheClientRoleJoinsAHostAndWithoutItsPlayerQuitsAfterTheConnectTimeout()
        {
            Start("-batchmode", "-autotest", "client");
            NetworkManager host = OtherHost(FishNetNetworkService.BatchModePort);
            UnityEngine.Object.DontDestroyOnLoad(host.gameObject);
            Frames(3);
            Assert.Contains("[Net] Клиент: подключён к серверу, мой id #0.", Log);
            host.SceneManager.LoadGlobalScenes(new SceneLoadData(SceneNames.WorldNew) { ReplaceScenes = ReplaceOption.All });
            for (int i = 0; i < 1000 && !Engine.HasQuit; i++) Frames(1, 0.2f);
            Assert.Equal(SceneNames.WorldNew, ActiveScene);
            Assert.Equal(new[] { "start role=Client", "FAIL timeout: не попали в мир", "DONE failures=1" }, Lines);
            Assert.Equal(1, Engine.ExitCode);
        }
    }

    public class AutoTestArgsRuleTests
    {
        [Fact]
        public void TheCommandLineGivesTheRoleTheAddressTheGamesAndTheRide()
        {
            AutoTestArgs none = AutoTestArgs.Parse(null);
            Assert.Equal((AutoTestRole.None, AutoTestArgs.DefaultAddress, false), (none.Role, none.Address, none.VehicleRide));
            Assert.Empty(none.Games);
            Assert.True(none.Includes("any.game"));

            AutoTestArgs client = AutoTestArgs.Parse(new[] { "MineRex.Host.dll", "-batchmode", "-AUTOTEST", "Client", "-autotest-address", " lan-host ",
                "-autotest-games", "a,, B ", "-autotest-games", "c", "-autotest-vehicle" });
            Assert.Equal((AutoTestRole.Client, "lan-host", true), (client.Role, client.Address, client.VehicleRide));
            Assert.Equal(new[] { "a", "B", "c" }, client.Games);
            Assert.True(client.Includes("b"));
            Assert.False(client.Includes("d"));

            // An unknown or missing role is None, and the last role given wins.
            Assert.Equal(AutoTestRole.None, AutoTestArgs.Parse(new[] { "-autotest", "server" }).Role);
            Assert.Equal(AutoTestRole.Host, AutoTestArgs.Parse(new[] { "-autotest", "client", "-autotest", "host" }).Role);
            Assert.Equal(AutoTestRole.None, AutoTestArgs.Parse(new[] { "-autotest", "host", "-autotest" }).Role);
            // A value is also read as a key; an empty address or game list leaves the default.
            AutoTestArgs flag = AutoTestArgs.Parse(new[] { "-autotest", "-autotest-vehicle", "-autotest-address", " ", "-autotest-games", "" });
            Assert.Equal((AutoTestRole.None, true, AutoTestArgs.DefaultAddress), (flag.Role, flag.VehicleRide, flag.Address));
            Assert.Empty(flag.Games);
        }
    }
}
