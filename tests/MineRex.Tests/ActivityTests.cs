/*
 * Exercises the activity framework in the hosted world and in isolation. ActivityTest's helpers
 * host a world with one simulated guest, send runner requests on behalf of a connection, walk
 * avatars frame by frame and drive a match from sign-up to Running; HostWithPlayers has to come
 * first because it creates the guest connection that SignUpAndStart uses. ActivityJobTests plays
 * whole matches through the runner's own requests and checks the state, ranking, HUD, boards and
 * chat they leave behind. ActivityWireTests round-trips the state and score types through
 * FishNet's writer and reader. ActivityRuleTests drives the state machine, scoreboard, spectator
 * rules, hold timer and board formatting directly, with no world.
 */
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object.Delegating;
using MineRex.Activities;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The activity framework in the hosted world: the test activity's runner with its room, zone,
    /// gate, boards, buttons, HUD and results view, played by the host and simulated players.
    /// </summary>
    public abstract class ActivityTest : NetworkTest
    {
        /// <summary>
        /// Single throws when no runner, or more than one, has this name, so every job test here
        /// depends on the scene holding exactly one TimedTestActivity.
        /// </summary>
        protected ActivityRunner Runner => ActivityRunner.All.Single(r => r.name == "TimedTestActivity");

        /// <summary>Hosts in the world and waits until every player's avatar stands there.</summary>
        protected void HostWithPlayers(out NetworkConnection guest)
        {
            HostInWorld();
            guest = Manager.ServerManager.AddSimulatedClient();
            // The asserts that follow fail the setup at once if either avatar has not spawned
            // after these frames.
            Frames(5);
            Assert.NotNull(Avatar(Manager.ClientManager.Connection));
            Assert.NotNull(Avatar(guest));
        }

        /// <summary>
        /// When the connection has no first object, ?. yields null instead of throwing, which is
        /// what the NotNull asserts in HostWithPlayers check for.
        /// </summary>
        protected static IPlayerAvatar Avatar(NetworkConnection connection) => connection.FirstObject?.GetComponent<IPlayerAvatar>();

        protected static void As(NetworkConnection client, System.Action request)
        {
            // The speaking-for holds only inside the using scope, so requests made after it are
            // not attributed to this client.
            using (RpcCaller.SpeakFor(client)) request();
        }

        /// <summary>Walks an avatar to a point in steps, as the position updates of a walking player would come.</summary>
        protected static void Walk(IPlayerAvatar avatar, Vector3 to)
        {
            var body = ((Component)avatar).transform;
            Vector3 from = body.position;
            // There are ten steps at i/10, so the last one lands exactly on the target; a 5-unit
            // walk moves 0.5 units per frame.
            for (int i = 1; i <= 10; i++)
            {
                body.position = Vector3.Lerp(from, to, i / 10f);
                Frames(1);
            }
        }

        /// <summary>Signs both players up through the runner's own request (the room takes them in) and makes them ready.</summary>
        protected void SignUpAndStart(NetworkConnection guest)
        {
            // The host signs up first and then the guest, through the same request.
            Runner.RequestJoin();
            As(guest, Runner.RequestJoin);
            Frames(20, 0.05f);
            Arrive(guest);
            Frames(20, 0.05f);
            // The ids are sorted before the comparison because the runner's order is not relied
            // on; the host is client 0 and the guest is client 1.
            Assert.Equal(new[] { 0, 1 }, Runner.Participants.OrderBy(id => id));
            var ready = GameObject.Find("ReadyButton").GetComponent<ActivityReadyButton>();
            // The host readies through the button, and the guest through the toggle request, which
            // has the same effect.
            Assert.True(ready.CanInteract(new InteractionContext()));
            ready.Interact(new InteractionContext());
            As(guest, Runner.RequestToggleReady);
            Frames(1);
            // A single frame after the second ready is enough to reach Countdown; the 60 frames
            // that follow carry it on to Running.
            Assert.Equal(ActivityState.Countdown, Runner.State);
            Frames(60, 0.1f);
            Assert.Equal(ActivityState.Running, Runner.State);
        }
    }

    public class ActivityJobTests : ActivityTest
    {
        [Fact]
        public void AMatchRunsFromSignUpThroughCountdownAndPlayToResultsAndARematch()
        {
            HostWithPlayers(out NetworkConnection guest);
            SignUpAndStart(guest);
            IPlayerAvatar host = Avatar(Manager.ClientManager.Connection);
            // The run puts the host within 3 units of (12, 0, 10).
            Assert.InRange(Vector3.Distance(host.Position, new Vector3(12f, 0f, 10f)), 0f, 3f);

            // Walking 5 units along z gives the score of 5 that is asserted below, and the host
            // (client 0) ranks first.
            Walk(host, host.Position + new Vector3(0f, 0f, 5f));
            Assert.True(Runner.ServerFinishNow());
            Frames(2);
            Assert.Equal(ActivityState.Results, Runner.State);
            Assert.Equal(ActivityStopReason.TimeUp, Runner.LastStopReason);
            Assert.Equal(0, Runner.Ranking[0].ClientId);
            Assert.Equal(5f, Runner.Ranking[0].Score);
            Assert.Contains("Итоги", Object.FindAnyObjectByType<ActivityHud>().StageText);

            // A rematch needs both players' votes; the match then goes straight to Countdown with
            // both of them still signed up.
            Runner.RequestRematch();
            As(guest, Runner.RequestRematch);
            Frames(2);
            Assert.Equal(ActivityState.Countdown, Runner.State);
            Assert.Equal(2, Runner.Participants.Count);
        }

        [Fact]
        public void PlayersLeaveAndTheHostCancelsWhileOthersQueueDuringResults()
        {
            HostWithPlayers(out NetworkConnection guest);
            SignUpAndStart(guest);
            NetworkConnection late = Manager.ServerManager.AddSimulatedClient();
            Frames(5);

            // A player who leaves mid-run drops out of Participants but keeps a ranking entry
            // marked Left.
            As(guest, Runner.RequestLeave);
            Frames(1);
            Assert.Equal(new[] { 0 }, Runner.Participants);
            Assert.Contains(1, Runner.Ranking.Where(e => e.Left).Select(e => e.ClientId));

            Runner.ServerFinishNow();
            Frames(1);
            // The house menu's sign-up during results queues for the next run.
            Assert.True(Runner.ServerJoinFromMenu(late.ClientId));
            Frames(1);
            // The queued player is not a participant yet; it becomes one only when the next run
            // forms within the 80 frames.
            Assert.True(Runner.IsJoinQueued(late.ClientId));
            Frames(80, 0.1f);
            Assert.Contains(late.ClientId, Runner.Participants);

            // Only the host may start or cancel: the guest's requests are ignored.
            As(late, Runner.RequestCancelByHost);
            Frames(1);
            // The state is still not Idle, because the late player's cancel request was ignored.
            Assert.NotEqual(ActivityState.Idle, Runner.State);
            Runner.RequestCancelByHost();
            Frames(1);
            Assert.Equal(ActivityState.Idle, Runner.State);
            // The host's cancel returns the runner to Idle and clears every participant.
            Assert.Empty(Runner.Participants);
        }

        [Fact]
        public void ASpectatorWatchesFromItsSeatAndAnEliminatedPlayerBecomesAGhostWithTheLiveFeed()
        {
            HostWithPlayers(out NetworkConnection guest);
            NetworkConnection watcher = Manager.ServerManager.AddSimulatedClient();
            Frames(5);
            SignUpAndStart(guest);

            As(watcher, Runner.RequestSpectate);
            Arrive(watcher);
            Frames(1);
            Assert.True(Runner.IsSpectator(watcher.ClientId));
            // The watcher's avatar itself switches to spectating and sits within 1 unit of the
            // seat at (12, 0, 16).
            Assert.True(Avatar(watcher).IsSpectating);
            Assert.InRange(Vector3.Distance(Avatar(watcher).Position, new Vector3(12f, 0f, 16f)), 0f, 1f);

            // Eliminating client 0 makes the host a ghost, and its live feed then follows only the
            // remaining player, client 1.
            Assert.True(Runner.ServerEliminate(0));
            Frames(1);
            Assert.True(Runner.IsLocalGhost);
            Assert.Equal(new[] { 1 }, SpectateFeed.Targets);

            Runner.ServerFinishNow();
            Frames(1);
            // Finishing the run ends the host's ghost view and empties the feed; the watcher's
            // spectating ends only when it leaves.
            Assert.False(Avatar(Manager.ClientManager.Connection).IsSpectating);
            Assert.Empty(SpectateFeed.Targets);
            As(watcher, Runner.RequestLeave);
            Frames(1);
            Assert.False(Runner.IsSpectator(watcher.ClientId));
            Assert.False(Avatar(watcher).IsSpectating);
        }

        [Fact]
        public void TheDoorTakesAPlayerIntoTheRoomAndBackAndTheRoomSignsThemUp()
        {
            HostWithPlayers(out _);
            var hubDoor = GameObject.Find("RoomDoor").GetComponent<ActivityRoomDoor>();
            var context = new InteractionContext();
            Assert.False(hubDoor.IsExit);
            // The hub door is the entrance, and its prompt names the activity.
            Assert.Equal("Войти: Забег на время", hubDoor.Prompt);
            Assert.True(hubDoor.CanInteract(context));

            hubDoor.Interact(context);
            Frames(40, 0.05f);
            IPlayerAvatar me = Avatar(Manager.ClientManager.Connection);
            // A z between 190 and 210 means the avatar is in the room, which lies far from the
            // hub; entering also signs the player up.
            Assert.InRange(me.Position.z, 190f, 210f);
            Assert.Contains(0, Runner.Participants);

            var exitDoor = GameObject.Find("ExitDoor").GetComponent<ActivityRoomDoor>();
            Assert.True(exitDoor.IsExit);
            exitDoor.Interact(context);
            Frames(2);
            // The exit door puts the avatar back within 1 unit of (12, 0, -6) and removes it from
            // the participants.
            Assert.InRange(Vector3.Distance(me.Position, new Vector3(12f, 0f, -6f)), 0f, 1f);
            Assert.DoesNotContain(0, Runner.Participants);
        }

        [Fact]
        public void WalkingIntoTheZoneSignsUpAndWalkingOutLeaves()
        {
            HostWithPlayers(out _);
            IPlayerAvatar me = Avatar(Manager.ClientManager.Connection);
            // Facing 90 degrees and holding W for 150 frames walks the host into the zone; x
            // between 10 and 14 shows it stopped inside.
            Turn(90f);
            Keyboard.current.SetKey(Key.W, true);
            Frames(150);
            Keyboard.current.SetKey(Key.W, false);
            Frames(20);
            Assert.InRange(me.Position.x, 10f, 14f);
            Assert.Equal(new[] { 0 }, Runner.Participants);
            Assert.Equal(ActivityState.Lobby, Runner.State);

            // Turning around and walking for 60 frames leaves the zone, and with nobody left the
            // runner falls back to Idle.
            Turn(180f);
            Keyboard.current.SetKey(Key.W, true);
            Frames(60);
            Keyboard.current.SetKey(Key.W, false);
            Frames(20);
            Assert.Empty(Runner.Participants);
            Assert.Equal(ActivityState.Idle, Runner.State);
        }

        [Fact]
        public void BoardsButtonsGateHudAndChatFollowTheMatch()
        {
            HostWithPlayers(out NetworkConnection guest);
            var gate = Object.FindAnyObjectByType<ActivityGate>();
            Frames(20);
            // While the activity is idle the gate is closed, and its collider is enabled so it
            // actually blocks.
            Assert.True(gate.IsClosed);
            Assert.True(gate.GetComponent<Collider>().enabled);
            Assert.StartsWith("Забег на время\nСвободно", Board("Board"));
            Assert.Contains("свободно", Board("HouseBoard"));

            Runner.RequestJoin();
            Frames(40, 0.05f);
            var context = new InteractionContext();
            var ready = GameObject.Find("ReadyButton").GetComponent<ActivityReadyButton>();
            var start = GameObject.Find("StartButton").GetComponent<ActivityStartButton>();
            Assert.True(start.CanInteract(context));
            Assert.Equal("готов", ready.Prompt);
            // With one of four places taken, the board, the house board and the HUD all show the
            // same 1/4 count.
            Assert.Contains("Записались: 1/4", Board("Board"));
            Assert.Contains("запись 1/4", Board("HouseBoard"));
            Assert.Contains("Запись: 1/4", Object.FindAnyObjectByType<ActivityHud>().StageText);

            // The start button moves to Countdown even though no one has readied.
            start.Interact(context);
            Frames(1);
            Assert.Equal(ActivityState.Countdown, Runner.State);
            Frames(60, 0.1f);
            Assert.Equal(ActivityState.Running, Runner.State);
            Assert.Contains("Идёт игра, осталось", Board("Board"));
            Runner.ServerFinishNow();
            Frames(10);
            Assert.Contains("Итоги: время вышло", Board("Board"));
            Assert.True(Object.FindAnyObjectByType<ActivityResultsView>().IsResultsShown);
            // Only the chat lines with the activity's prefix are kept; the first three must come
            // in this order, and the fourth names the winner.
            string[] lines = Lines(Chat).Where(l => l.StartsWith("Забег")).ToArray();
            Assert.Equal(new[]
            {
                "Забег на время: записались 1 из 4",
                "Забег на время: старт через 5 с, игроков 1",
                "Забег на время: игра началась, игроков 1",
            }, lines.Take(3));
            Assert.StartsWith("Забег на время: победа — ", lines[3]);
        }

        /// <summary>
        /// GameObject.Find returns null for a missing name, so a renamed board fails here with an
        /// exception rather than an assert.
        /// </summary>
        static string Board(string name) => GameObject.Find(name).GetComponent<TMP_Text>().text;
    }

    public class ActivityWireTests : PlayerTest
    {
        [Fact]
        public void TheStartRegistersTheGeneratedSerializersThatSendStatesAsOneByte()
        {
            // The generated serializers are in place only after Boot, so the writes below depend
            // on it.
            Boot(DataPath);
            var writer = new FishNet.Serializing.Writer();
            writer.Write(ActivityState.Results);
            writer.Write(new ScoreEntry { ClientId = 3, Name = "Аня", Score = 7.5f, Place = 1, Left = true });
            // The first byte is the state's enum value, so a state travels as a single byte.
            Assert.Equal((byte)ActivityState.Results, writer.GetArraySegment()[0]);

            var reader = new FishNet.Serializing.Reader(writer.GetArraySegment());
            Assert.Equal(ActivityState.Results, reader.Read<ActivityState>());
            ScoreEntry entry = reader.Read<ScoreEntry>();
            Assert.Equal(("Аня", 7.5f, true), (entry.Name, entry.Score, entry.Left));
        }
    }

    public class ActivityRuleTests
    {
        /// <summary>
        /// The rules take min and max players followed by 3, 10 and 5 seconds, which the tests
        /// below use as countdown, run and results: Tick(3) starts the run, Tick(10) ends it with
        /// TimeUp, and Tick(5) leaves the results.
        /// </summary>
        static ActivityStateMachine Machine(int min = 1, int max = 2) => new(new ActivityRules(min, max, 3f, 10f, 5f));

        [Fact]
        public void TheStateMachineMovesOnlyAlongItsRules()
        {
            var machine = Machine(min: 2);
            Assert.True(machine.Join(1));
            Assert.Equal(ActivityState.Lobby, machine.State);
            Assert.False(machine.RequestStart());
            Assert.True(machine.Join(2));
            // The maximum is 2, so a third join is refused.
            Assert.False(machine.Join(3));
            machine.SetReady(1, true);
            machine.SetReady(2, true);
            Assert.Equal(ActivityState.Countdown, machine.State);
            // Unreadying one player drops back to Lobby and clears every ready flag, so ReadyCount
            // is 0 rather than 1.
            machine.SetReady(2, false);
            Assert.Equal(ActivityState.Lobby, machine.State);
            Assert.Equal(0, machine.ReadyCount);

            // With the two-player minimum met, RequestStart succeeds even though nobody is ready.
            Assert.True(machine.RequestStart());
            machine.Tick(3f);
            Assert.Equal(ActivityState.Running, machine.State);
            Assert.False(machine.Join(3));
            machine.Tick(10f);
            Assert.Equal(ActivityStopReason.TimeUp, machine.LastStopReason);
            // Client 9 never joined, so its vote is rejected.
            Assert.False(machine.VoteRematch(9));
            Assert.True(machine.VoteRematch(1));
            machine.Tick(5f);
            // One voter is under the minimum of two: back to the lobby, ready.
            Assert.Equal(ActivityState.Lobby, machine.State);
            // Only the voter returns, and it comes back already ready.
            Assert.Equal(new[] { 1 }, machine.Participants);
            Assert.True(machine.IsReady(1));

            machine.Leave(1);
            Assert.Equal(ActivityState.Idle, machine.State);
        }

        [Fact]
        public void LeavingALobbyStartsTheReadyOnesLeavingARunEndsItAndCancellingRecordsTheReasonOnlyForARun()
        {
            var machine = Machine();
            machine.Join(1);
            machine.Join(2);
            machine.SetReady(1, true);
            // When player 2 leaves, only the ready player 1 remains, and everyone left being ready
            // starts the countdown.
            machine.Leave(2);
            Assert.Equal(ActivityState.Countdown, machine.State);
            machine.Cancel();

            machine.Join(1);
            machine.RequestStart();
            machine.Cancel();
            // Cancelling from Countdown records no stop reason; the reason is kept only for a run.
            Assert.Equal(ActivityStopReason.None, machine.LastStopReason);
            machine.Join(1);
            machine.RequestStart();
            machine.Tick(3f);
            // When the last player leaves a run, it ends in Results with AllPlayersLeft.
            machine.Leave(1);
            Assert.Equal(ActivityState.Results, machine.State);
            Assert.Equal(ActivityStopReason.AllPlayersLeft, machine.LastStopReason);
        }

        [Fact]
        public void RankingSharesPlacesOnTiesAndPutsLeaversLast()
        {
            var board = new ScoreBoard();
            board.Reset(new[] { 1, 2, 3, 4 });
            board.Set(1, 5f);
            board.Set(2, 5f);
            board.Set(3, 9f);
            board.Set(4, 20f);
            // Player 4 has the best score of 20 but left, so it ranks last.
            board.MarkLeft(4);
            var ranking = new List<ScoreEntry>();
            board.BuildRanking(ScoreOrder.HigherWins, id => "P" + id, ranking);
            // The places follow 1, 2, 2, 4: the tie at 5 shares place 2, and the next place skips
            // to 4.
            Assert.Equal(new[] { (3, 1), (1, 2), (2, 2), (4, 4) }, ranking.Select(e => (e.ClientId, e.Place)));
            Assert.True(ranking[3].Left);
            Assert.Equal("P3", ActivityChat.WinnerNames(ranking));
        }

        [Fact]
        public void SpectatorsAreAdmittedOnlyToARunningGameWithRoom()
        {
            // The arguments are the state, two flags, the current count and the capacity, then a
            // flag that gives Elsewhere; a count of 2 out of 2 gives Full.
            Assert.Equal(SpectateBlock.None, SpectatorRules.Check(ActivityState.Running, false, false, 0, 2, false));
            Assert.Equal(SpectateBlock.NotRunning, SpectatorRules.Check(ActivityState.Lobby, false, false, 0, 2, false));
            Assert.Equal(SpectateBlock.Full, SpectatorRules.Check(ActivityState.Running, false, false, 2, 2, false));
            Assert.Equal(SpectateBlock.Elsewhere, SpectatorRules.Check(ActivityState.Running, false, false, 0, 2, true));
            Assert.NotEqual(SpectateBlock.None, SpectatorRules.Check(ActivityState.Running, true, false, 0, 2, false));
        }

        [Fact]
        public void HoldingConfirmsOnlyAfterTheWholeTime()
        {
            var hold = new HoldToConfirm(1f);
            Assert.False(hold.Update(true, 0.6f));
            // Releasing resets the held time; without the reset, 0.6 + 0.6 = 1.2 would already
            // confirm on the third call.
            Assert.False(hold.Update(false, 0.6f));
            Assert.False(hold.Update(true, 0.6f));
            // This call brings the held time to 0.6 + 0.5 = 1.1, which reaches the 1-second goal.
            Assert.True(hold.Update(true, 0.5f));
        }

        [Fact]
        public void BoardsFormatScoresTimesAndReasons()
        {
            // 64.2 seconds is shown as 1:05, so the time is rounded up: 64.2 becomes 65, which is
            // 1 minute 5 seconds.
            Assert.Equal("1:05", ActivityBoard.FormatTime(64.2f));
            Assert.Equal("время вышло", ActivityBoard.DescribeReason(ActivityStopReason.TimeUp));
        }
    }
}
