using System;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Delegating;
using MineRex.Activities;
using MineRex.Activities.Naadym;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.Player;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The Naadym field in the hosted world: its stations (Khuresh, Archery, Khoomei) with their
    /// runners and HUDs, the tournament board, fishing and the season stone, played by the host
    /// and simulated players.
    /// </summary>
    public abstract class NaadymTest : AvatarTest
    {
        protected static ActivityRunner Station(string name) => ActivityRunner.All.Single(r => r.name == name);

        protected static void As(NetworkConnection client, Action request)
        {
            using (RpcCaller.SpeakFor(client)) request();
        }

        /// <summary>The host and the guests sign up, get ready (the host at the station's ready button) and the countdown runs out.</summary>
        protected static ActivityRunner Play(string station, params NetworkConnection[] guests)
        {
            ActivityRunner runner = Station(station);
            runner.RequestJoin();
            foreach (NetworkConnection guest in guests) As(guest, runner.RequestJoin);
            Frames(1);
            Find(station + "Ready").GetComponent<ActivityReadyButton>().Interact(new InteractionContext());
            foreach (NetworkConnection guest in guests) As(guest, runner.RequestToggleReady);
            Frames(1);
            Assert.Equal(ActivityState.Countdown, runner.State);
            Seconds(5.1f);
            Assert.Equal(ActivityState.Running, runner.State);
            return runner;
        }

        protected static string Text(string name) => Find(name).GetComponent<TMP_Text>().text;

        /// <summary>A guest walks to a point: his client's position updates arrive frame by frame.</summary>
        protected static void Walk(NetworkPlayer guest, Vector3 to)
        {
            Vector3 from = guest.transform.position;
            for (int i = 1; i <= 10; i++)
            {
                guest.transform.position = Vector3.Lerp(from, to, i / 10f);
                Frames(1);
            }
        }

        /// <summary>
        /// The direction an archer standing at <paramref name="archer"/> aims to hit the middle of
        /// <paramref name="target"/> at a full draw, allowing for the drop and the wind the HUD shows.
        /// </summary>
        protected static Vector3 Aim(ArcheryActivity archery, Vector3 archer, Transform target)
        {
            Vector3 start = archer + Vector3.up * 1.5f;
            Vector3 aim = target.position;
            for (int i = 0; i < 3; i++)
            {
                float t = (target.position - start).magnitude / archery.Config.MaxSpeed;
                aim = target.position - 0.5f * (Physics.gravity + archery.Wind) * t * t;
            }
            return (aim - start).normalized;
        }
    }

    public class NaadymJobTests : NaadymTest
    {
        [Fact]
        public void KhureshBoutsEndOnAFallOrARingOutAndTheTournamentScoresThemUntilANewSession()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            var khuresh = Station("Khuresh").GetComponent<KhureshActivity>();
            var hud = UnityEngine.Object.FindAnyObjectByType<KhureshHud>();
            Assert.EndsWith("Пока никто не выступал", Text("NaadymTournament"));

            ActivityRunner runner = Play("Khuresh", connection);
            Assert.Equal(KhureshActivity.StageIntro, khuresh.Stage);
            Assert.Equal(new[] { 0, 1 }, new[] { khuresh.FighterA, khuresh.FighterB }.OrderBy(id => id));
            Assert.StartsWith($"Схватка 1: ", hud.Text);
            Seconds(3.1f);
            Assert.Equal(KhureshActivity.StageFight, khuresh.Stage);
            Assert.Contains("Уронить соперника", hud.Text);

            // The guest runs into the host and shoves him over: a fall loses the bout.
            Walk(guest, host.transform.position + new Vector3(0f, 0f, -1.2f));
            using (RpcCaller.SpeakFor(connection))
                Rpc(Part<PlayerNetworkSync>(guest), "ServerPush", host.GetComponent<NetworkObject>(), Vector3.forward * 500f, host.transform.position + new Vector3(0f, 0f, -0.3f));
            Frames(1);
            Assert.Equal(KhureshActivity.StagePause, khuresh.Stage);
            Assert.Equal(1, khuresh.LastWinner);
            Assert.True(runner.IsEliminated(0));
            Assert.Equal($"Победил {guest.PlayerName}", hud.Text);
            Seconds(3.1f);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(new[] { (1, 1, 2f), (0, 2, 0f) }, runner.Ranking.Select(e => (e.ClientId, e.Place, e.Score)));

            var tournament = UnityEngine.Object.FindAnyObjectByType<NaadymTournament>();
            Frames(1);
            Assert.Equal(1, tournament.EventsPlayed);
            Assert.Equal($"Наадым: общий зачёт\n1. {guest.PlayerName} — 5 очк., побед: 1\n2. {host.PlayerName} — 3 очк., побед: 0", Text("NaadymTournament"));

            // The rematch: this time the guest steps out of the ring.
            runner.RequestRematch();
            As(connection, runner.RequestRematch);
            Seconds(5.1f + 3.1f);
            Assert.Equal(KhureshActivity.StageFight, khuresh.Stage);
            Vector3 ring = khuresh.transform.position;
            Walk(guest, ring + new Vector3(0f, 0.95f, -(khuresh.RingRadius + 1f)));
            Assert.Equal(0, khuresh.LastWinner);
            Seconds(3.1f);
            Assert.Equal(ActivityState.Results, runner.State);
            Frames(1);
            Assert.Equal(2, tournament.EventsPlayed);
            Assert.All(tournament.Standings.Sorted(), row => Assert.Equal((8, 1, 2), (row.Points, row.Wins, row.Events)));

            // A new session starts a new tournament.
            Network.Stop();
            Frames(2);
            Assert.True(Network.StartHost());
            Frames(2);
            Assert.True(Network.LoadGlobalScene(SceneNames.WorldNew));
            Frames(3);
            Assert.EndsWith("Пока никто не выступал", Text("NaadymTournament"));
            Assert.Empty(Errors);
        }

        [Fact]
        public void ArchersShootTheirArrowsAlongTheServersPathInTheSharedWindAndTheBestScoreWins()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            ActivityRunner runner = Play("Archery", connection);
            var archery = runner.GetComponent<ArcheryActivity>();
            Transform[] targets = archery.Targets.ToArray();
            Assert.Equal(0f, Vector3.Cross(archery.Wind, targets[0].right).magnitude, 4);
            Assert.InRange(archery.Wind.magnitude, 0f, archery.Config.MaxWind);
            Assert.True(UnityEngine.Object.FindAnyObjectByType<ArcheryHud>().IsShown);

            // The host aims along his camera at his lane's target, draws fully and lets go.
            for (int arrow = 0; arrow < archery.Config.Arrows; arrow++)
            {
                Vector3 eyes = host.transform.Find("Eyes").position;
                LookAt(host, eyes + Aim(archery, host.transform.position, targets[0]) * 10f);
                Mouse.current.leftButton.SetPressed(true);
                Seconds(archery.Config.FullDraw + 0.1f);
                Mouse.current.leftButton.SetPressed(false);
                Frames(1);
                Assert.Equal("Попадание: 10", Text("Result"));
                Assert.Equal(archery.Config.Arrows - arrow - 1, archery.LocalArrowsLeft);
            }
            Assert.Equal(50, archery.LocalTotal);
            Seconds(1f);
            // The drawn arrows stick where the server's path met the target.
            Assert.Equal(5, UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Count(t => t.name == "Arrow" && Vector3.Distance(t.position, targets[0].position) < 0.1f));

            // The guest puts one arrow into his own target and the rest over it.
            As(connection, () => archery.RequestShoot(Aim(archery, guest.transform.position, targets[1]), 5f));
            for (int arrow = 1; arrow < archery.Config.Arrows; arrow++)
            {
                Seconds(archery.Config.ShotCooldown + 0.1f);
                As(connection, () => archery.RequestShoot(Vector3.up, 5f));
            }
            Frames(1);
            Assert.Equal(ActivityState.Running, runner.State);
            Seconds(3.1f);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(new[] { (0, 50f), (1, 10f) }, runner.Ranking.Select(e => (e.ClientId, e.Score)));
            Assert.Empty(Errors);
        }

        [Fact]
        public void KhoomeiSingersPressTheSharedChartsNotesInTimeAndTheSongEndsAfterTheLastNote()
        {
            HostWithPlayer();
            Guest(out NetworkConnection connection);
            ActivityRunner runner = Play("Khoomei", connection);
            var khoomei = runner.GetComponent<KhoomeiActivity>();
            var hud = UnityEngine.Object.FindAnyObjectByType<KhoomeiHud>();
            var notes = khoomei.Chart;
            Assert.Equal(KhoomeiActivity.LeadIn, notes[0].Time);
            Frames(2);
            Assert.True(hud.IsShown);
            Assert.True(hud.GetComponent<AudioSource>().isPlaying);

            // The host presses each of the first notes' keys as it reaches the line.
            Key[] keys = { Key.LeftArrow, Key.DownArrow, Key.RightArrow };
            for (int i = 0; i < 3; i++)
            {
                while (khoomei.SongTime < notes[i].Time) Frames(1);
                Press(keys[notes[i].Lane]);
                Assert.Equal("Отлично!", Text("Judge"));
                Assert.Equal($"Очки: {3 * (i + 1)}", hud.ScoreText);
            }
            // A press with no note near its lane is a miss and uses nothing up.
            int next = Enumerable.Range(3, notes.Count - 3).First(i => notes[i].Time > khoomei.SongTime + 1f);
            Press(keys[notes[next].Lane]);
            Assert.Equal("Мимо", Text("Judge"));
            Assert.Equal(9, khoomei.LocalScore);

            // The guest plays the same chart: his press on the next note is judged by the server.
            while (khoomei.SongTime < notes[next].Time - 0.1f) Frames(1);
            As(connection, () => khoomei.RequestPress(notes[next].Lane));
            Frames(61);
            Assert.Equal(new[] { (0, 9f), (1, 3f) }, runner.Ranking.Select(e => (e.ClientId, e.Score)));

            while (khoomei.SongTime < notes[^1].Time + 1.8f) Frames(1, 0.1f);
            Assert.Equal(ActivityState.Running, runner.State);
            Seconds(0.2f);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(ActivityStopReason.Finished, runner.LastStopReason);
            Assert.False(hud.GetComponent<AudioSource>().isPlaying);
            Assert.Empty(Errors);
        }
    }
}
