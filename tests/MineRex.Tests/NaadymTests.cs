/*
 * Plays the Naadym field's stations end to end in a hosted session and checks their standalone
 * rules directly. The abstract base adds helpers that the two session-based test classes share:
 * picking a station's runner by name, sending requests as a guest's connection, taking a station
 * from sign-up to Running, reading on-screen text, walking a guest and aiming an arrow. The job
 * tests drive the host through simulated keyboard and mouse and the guests through their
 * connections, then check stages, HUD text, rankings and the tournament board as frames and
 * seconds pass. The server-rule tests send requests the server must refuse or settle at once. The
 * rule tests call the standings, bracket, bout, ballistics, chart, judge, catch and reel models
 * with fixed numbers.
 */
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
        /// <summary>
        /// Single throws unless exactly one runner in ActivityRunner.All has this object name, so a
        /// renamed or duplicated station fails here, not later.
        /// </summary>
        protected static ActivityRunner Station(string name) => ActivityRunner.All.Single(r => r.name == name);

        /// <summary>
        /// The request runs inside the scope RpcCaller.SpeakFor returns for the client, and the
        /// using block disposes that scope even when the request throws, so later calls are not
        /// made for that client.
        /// </summary>
        protected static void As(NetworkConnection client, Action request)
        {
            using (RpcCaller.SpeakFor(client)) request();
        }

        /// <summary>The host and the guests sign up, get ready (the host at the station's ready button) and the countdown runs out.</summary>
        protected static ActivityRunner Play(string station, params NetworkConnection[] guests)
        {
            // The host joins first, then each guest in the order given, so with one guest the host
            // is client 0 and the guest client 1, as the Khuresh test's fighter check shows.
            ActivityRunner runner = Station(station);
            runner.RequestJoin();
            foreach (NetworkConnection guest in guests) As(guest, runner.RequestJoin);
            // The frame between sign-up and ready lets the joins land before the ready button is
            // used.
            Frames(1);
            Find(station + "Ready").GetComponent<ActivityReadyButton>().Interact(new InteractionContext());
            foreach (NetworkConnection guest in guests) As(guest, runner.RequestToggleReady);
            Frames(1);
            // Countdown is checked only after the host's button press and every guest's toggle, so
            // a missing ready from any of them fails here.
            Assert.Equal(ActivityState.Countdown, runner.State);
            // Waiting 5.1 seconds means the test needs the countdown to end within that time.
            Seconds(5.1f);
            // Each guest arrives only after the countdown, just before the runner is expected to
            // be Running.
            foreach (NetworkConnection guest in guests) Arrive(guest);
            Frames(1);
            Assert.Equal(ActivityState.Running, runner.State);
            return runner;
        }

        /// <summary>
        /// Reads the TMP_Text component of the object Find returns, so the name must belong to an
        /// object that has one.
        /// </summary>
        protected static string Text(string name) => Find(name).GetComponent<TMP_Text>().text;

        /// <summary>A guest walks to a point: his client's position updates arrive frame by frame.</summary>
        protected static void Walk(NetworkPlayer guest, Vector3 to)
        {
            // The start is taken once, so each step is a fraction of the whole path and not of the
            // remaining distance.
            Vector3 from = guest.transform.position;
            for (int i = 1; i <= 10; i++)
            {
                // With i from 1 to 10 the guest stands at 10%, 20% … 100% of the way, and the last
                // step puts him exactly on the target; going from the origin to (0, 0, -10) he
                // stands at z = -1, -2 … -10.
                guest.transform.position = Vector3.Lerp(from, to, i / 10f);
                // One frame per step gives ten position updates, so rules that watch the path,
                // such as a ring-out, see the guest cross the line on the way.
                Frames(1);
            }
        }

        /// <summary>
        /// The direction an archer standing at <paramref name="archer"/> aims to hit the middle of
        /// <paramref name="target"/> at a full draw, allowing for the drop and the wind the HUD shows.
        /// </summary>
        protected static Vector3 Aim(ArcheryActivity archery, Vector3 archer, Transform target)
        {
            // The arrow is taken to leave 1.5 m above the archer's feet, and its flight time is
            // measured from there.
            Vector3 start = archer + Vector3.up * 1.5f;
            Vector3 aim = target.position;
            for (int i = 0; i < 3; i++)
            {
                // The flight time uses the full-draw speed, which is MaxSpeed; if MaxSpeed were 40
                // and the target 20 m off, t would be 0.5 s.
                float t = (target.position - start).magnitude / archery.Config.MaxSpeed;
                // Under constant acceleration an arrow drifts by half of (gravity plus wind) times
                // t squared, so the aim point moves the other way; with gravity of -9.81 and t =
                // 0.5 the point rises about 1.23 m.
                aim = target.position - 0.5f * (Physics.gravity + archery.Wind) * t * t;
            }
            return (aim - start).normalized;
        }
    }

    /// <summary>
    /// End-to-end runs of each station, fishing and the season stone, driven by the host's input
    /// and a guest's connection.
    /// </summary>
    public class NaadymJobTests : NaadymTest
    {
        /// <summary>
        /// One Khuresh bout is won by a fall and the rematch by a ring-out, each result goes onto
        /// the tournament board, and a restarted session clears the board.
        /// </summary>
        [Fact]
        public void KhureshBoutsEndOnAFallOrARingOutAndTheTournamentScoresThemUntilANewSession()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            var khuresh = Station("Khuresh").GetComponent<KhureshActivity>();
            var hud = UnityEngine.Object.FindAnyObjectByType<KhureshHud>();
            // Before any event the board ends with its empty-tournament line.
            Assert.EndsWith("Пока никто не выступал", Text("NaadymTournament"));

            ActivityRunner runner = Play("Khuresh", connection);
            Assert.Equal(KhureshActivity.StageIntro, khuresh.Stage);
            // The two fighters are the host and the guest, clients 0 and 1, in either order.
            Assert.Equal(new[] { 0, 1 }, new[] { khuresh.FighterA, khuresh.FighterB }.OrderBy(id => id));
            Assert.StartsWith($"Схватка 1: ", hud.Text);
            // 3.1 seconds after the intro the bout must be in its fight stage.
            Seconds(3.1f);
            Assert.Equal(KhureshActivity.StageFight, khuresh.Stage);
            Assert.Contains("Уронить соперника", hud.Text);

            // The guest runs into the host and shoves him over: a fall loses the bout.
            Walk(guest, host.transform.position + new Vector3(0f, 0f, -1.2f));
            // ServerPush is sent as the guest's RPC, aimed at the host's NetworkObject with a
            // force of 500 along forward and a contact point 0.3 m behind the host.
            using (RpcCaller.SpeakFor(connection))
                Rpc(Part<PlayerNetworkSync>(guest), "ServerPush", host.GetComponent<NetworkObject>(), Vector3.forward * 500f, host.transform.position + new Vector3(0f, 0f, -0.3f));
            Frames(1);
            // A single frame after the push the bout is already settled: pause stage, client 1 the
            // winner and client 0 eliminated.
            Assert.Equal(KhureshActivity.StagePause, khuresh.Stage);
            Assert.Equal(1, khuresh.LastWinner);
            Assert.True(runner.IsEliminated(0));
            Assert.Equal($"Победил {guest.PlayerName}", hud.Text);
            Seconds(3.1f);
            Assert.Equal(ActivityState.Results, runner.State);
            // Ranking rows are (client, place, score): the guest first with 2, the host second
            // with 0.
            Assert.Equal(new[] { (1, 1, 2f), (0, 2, 0f) }, runner.Ranking.Select(e => (e.ClientId, e.Place, e.Score)));

            var tournament = UnityEngine.Object.FindAnyObjectByType<NaadymTournament>();
            Frames(1);
            Assert.Equal(1, tournament.EventsPlayed);
            // The board's points follow the standings rule: 5 for first place and 3 for second,
            // with one win to the guest.
            Assert.Equal($"Наадым: общий зачёт\n1. {guest.PlayerName} — 5 очк., побед: 1\n2. {host.PlayerName} — 3 очк., побед: 0", Text("NaadymTournament"));

            // The rematch: this time the guest steps out of the ring.
            runner.RequestRematch();
            // Both players ask for a rematch; the wait covers a countdown and an intro before the
            // fight stage.
            As(connection, runner.RequestRematch);
            Seconds(5.1f + 3.1f);
            Assert.Equal(KhureshActivity.StageFight, khuresh.Stage);
            Vector3 ring = khuresh.transform.position;
            // The guest walks to 0.95 m up and one metre past the ring's edge, so at some step of
            // the walk he is out of the ring.
            Walk(guest, ring + new Vector3(0f, 0.95f, -(khuresh.RingRadius + 1f)));
            // The ring-out is settled during the walk itself, with the host, client 0, as winner.
            Assert.Equal(0, khuresh.LastWinner);
            Seconds(3.1f);
            Assert.Equal(ActivityState.Results, runner.State);
            Frames(1);
            Assert.Equal(2, tournament.EventsPlayed);
            // After two events both players have 5 + 3 = 8 points, one win and two events, so
            // every row is the same.
            Assert.All(tournament.Standings.Sorted(), row => Assert.Equal((8, 1, 2), (row.Points, row.Wins, row.Events)));

            // A new session starts a new tournament.
            Network.Stop();
            // Stopping, restarting the host and loading the world again must bring back an empty
            // board, showing the standings live no longer than one session.
            Frames(2);
            Assert.True(Network.StartHost());
            Frames(2);
            Assert.True(Network.LoadGlobalScene(SceneNames.WorldNew));
            Frames(3);
            Assert.EndsWith("Пока никто не выступал", Text("NaadymTournament"));
            // No errors may be logged during the whole run.
            Assert.Empty(Errors);
        }

        /// <summary>
        /// Host and guest shoot all their arrows in the same wind, and the ranking takes the
        /// server's scores.
        /// </summary>
        [Fact]
        public void ArchersShootTheirArrowsAlongTheServersPathInTheSharedWindAndTheBestScoreWins()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            ActivityRunner runner = Play("Archery", connection);
            var archery = runner.GetComponent<ArcheryActivity>();
            Transform[] targets = archery.Targets.ToArray();
            // A near-zero cross product means the wind lies along the first target's right axis,
            // or there is no wind.
            Assert.Equal(0f, Vector3.Cross(archery.Wind, targets[0].right).magnitude, 4);
            // The wind's strength stays within the configured maximum.
            Assert.InRange(archery.Wind.magnitude, 0f, archery.Config.MaxWind);
            Assert.True(UnityEngine.Object.FindAnyObjectByType<ArcheryHud>().IsShown);

            // The host aims along his camera at his lane's target, draws fully and lets go.
            for (int arrow = 0; arrow < archery.Config.Arrows; arrow++)
            {
                // The look direction starts at the Eyes child, while Aim starts from the feet plus
                // 1.5 m, so both points must be close enough for a ten.
                Vector3 eyes = host.transform.Find("Eyes").position;
                LookAt(host, eyes + Aim(archery, host.transform.position, targets[0]) * 10f);
                Mouse.current.leftButton.SetPressed(true);
                // Holding for FullDraw plus 0.1 s makes sure the draw is full, which is the speed
                // Aim assumes.
                Seconds(archery.Config.FullDraw + 0.1f);
                Mouse.current.leftButton.SetPressed(false);
                Frames(1);
                Assert.Equal("Попадание: 10", Text("Result"));
                // After arrow k, Arrows − k − 1 remain; with five arrows that is 4, 3, 2, 1, 0.
                Assert.Equal(archery.Config.Arrows - arrow - 1, archery.LocalArrowsLeft);
            }
            // The total of 50 and the five stuck arrows both hold only when Config.Arrows is five,
            // each scoring 10.
            Assert.Equal(50, archery.LocalTotal);
            // One second lets the arrows land before their stuck positions are checked.
            Seconds(1f);
            // The drawn arrows stick where the server's path met the target.
            Assert.Equal(5, UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)
                .Count(t => t.name == "Arrow" && Vector3.Distance(t.position, targets[0].position) < 0.1f));

            // The guest puts one arrow into his own target and the rest over it.
            As(connection, () => archery.RequestShoot(Aim(archery, guest.transform.position, targets[1]), 5f));
            // Each later shot goes straight up and waits out the cooldown first, so the server
            // accepts it but it misses.
            for (int arrow = 1; arrow < archery.Config.Arrows; arrow++)
            {
                // The guest's shots pass 5 as the draw, which the ballistics test shows gives
                // MaxSpeed, the speed Aim assumes.
                Seconds(archery.Config.ShotCooldown + 0.1f);
                As(connection, () => archery.RequestShoot(Vector3.up, 5f));
            }
            Frames(1);
            // Right after the last arrow the runner is still Running, and it ends within the next
            // 3.1 s.
            Assert.Equal(ActivityState.Running, runner.State);
            Seconds(3.1f);
            Assert.Equal(ActivityState.Results, runner.State);
            // The ranking has the host's 50 first and the guest's single ten after it.
            Assert.Equal(new[] { (0, 50f), (1, 10f) }, runner.Ranking.Select(e => (e.ClientId, e.Score)));
            Assert.Empty(Errors);
        }

        /// <summary>
        /// Both singers play the same chart: the host by key presses, the guest through
        /// server-judged requests, and the song ends after its last note.
        /// </summary>
        [Fact]
        public void KhoomeiSingersPressTheSharedChartsNotesInTimeAndTheSongEndsAfterTheLastNote()
        {
            HostWithPlayer();
            Guest(out NetworkConnection connection);
            ActivityRunner runner = Play("Khoomei", connection);
            var khoomei = runner.GetComponent<KhoomeiActivity>();
            var hud = UnityEngine.Object.FindAnyObjectByType<KhoomeiHud>();
            var notes = khoomei.Chart;
            // The chart's first note falls at the activity's LeadIn time.
            Assert.Equal(KhoomeiActivity.LeadIn, notes[0].Time);
            // The HUD and its audio are checked after two frames, once the run has begun.
            Frames(2);
            Assert.True(hud.IsShown);
            Assert.True(hud.GetComponent<AudioSource>().isPlaying);

            // The host presses each of the first notes' keys as it reaches the line.
            Key[] keys = { Key.LeftArrow, Key.DownArrow, Key.RightArrow };
            // For each of the first three notes the test waits until the song clock reaches the
            // note, then presses that lane's key.
            for (int i = 0; i < 3; i++)
            {
                while (khoomei.SongTime < notes[i].Time) Frames(1);
                Press(keys[notes[i].Lane]);
                Assert.Equal("Отлично!", Text("Judge"));
                // Each on-time press is worth 3 points, so the score reads 3, 6 and 9.
                Assert.Equal($"Очки: {3 * (i + 1)}", hud.ScoreText);
            }
            // A press with no note near its lane is a miss and uses nothing up.
            int next = Enumerable.Range(3, notes.Count - 3).First(i => notes[i].Time > khoomei.SongTime + 1f);
            // The chosen note lies more than a second ahead, so pressing its lane now has no note
            // near it.
            Press(keys[notes[next].Lane]);
            Assert.Equal("Мимо", Text("Judge"));
            // The miss leaves the local score at 9.
            Assert.Equal(9, khoomei.LocalScore);

            // The guest plays the same chart: his press on the next note is judged by the server.
            while (khoomei.SongTime < notes[next].Time - 0.1f) Frames(1);
            // The guest presses 0.1 s before the note; the server judges this press, not his
            // client.
            As(connection, () => khoomei.RequestPress(notes[next].Lane));
            // After 61 frames the guest's 3 points show in the shared ranking beside the host's 9.
            Frames(61);
            Assert.Equal(new[] { (0, 9f), (1, 3f) }, runner.Ranking.Select(e => (e.ClientId, e.Score)));

            while (khoomei.SongTime < notes[^1].Time + 1.8f) Frames(1, 0.1f);
            // 1.8 s after the last note the song has not ended, and it has ended after a further
            // 0.2 s.
            Assert.Equal(ActivityState.Running, runner.State);
            Seconds(0.2f);
            Assert.Equal(ActivityState.Results, runner.State);
            // The stop reason is Finished and the song's audio has stopped.
            Assert.Equal(ActivityStopReason.Finished, runner.LastStopReason);
            Assert.False(hud.GetComponent<AudioSource>().isPlaying);
            Assert.Empty(Errors);
        }

        /// <summary>
        /// A full catch: cast, wait for the bite, strike, reel by tension, and the catch is named
        /// in chat.
        /// </summary>
        [Fact]
        public void AFishBitesIsHookedAndReeledInAndItsKindAndWeightAreToldInChat()
        {
            NetworkPlayer host = HostWithPlayer();
            var service = UnityEngine.Object.FindAnyObjectByType<FishingService>();
            var hud = UnityEngine.Object.FindAnyObjectByType<FishingHud>();
            PlaceAt(host, Find("FishingPier").transform.position);
            LookAt(host, Find("FishingSpot0").transform.position);
            // From the pier facing the first spot the prompt offers a cast, and after the cast it
            // offers to reel in.
            Assert.Equal("закинуть удочку", Part<Interactor>(host).Current.Prompt);
            Press(Key.E);
            Assert.Equal(FishingService.StateWaiting, service.LocalState);
            Assert.Equal("Ждём поклёвки…", hud.StateText);
            Assert.Equal("смотать удочку", Part<Interactor>(host).Current.Prompt);

            // The wait for a bite is bounded by 11 × 60 frames, so a bite must come within that.
            for (int i = 0; i < 11 * 60 && service.LocalState == FishingService.StateWaiting; i++) Frames(1);
            Assert.Equal(FishingService.StateBite, service.LocalState);
            Assert.Contains("Клюёт! Подсекай!", hud.StateText);
            // One click during the bite hooks the fish, and the reel bars show a frame later.
            Click(Mouse.current.leftButton);
            Assert.Equal(FishingService.StateReeling, service.LocalState);
            Frames(1);
            Assert.True(hud.AreBarsShown);

            // The player reels while the line holds and lets go when the tension bar runs high.
            for (int i = 0; i < 120 * 60 && service.LocalState == FishingService.StateReeling; i++)
            {
                // The test reels while tension is below 0.7 and lets go above it, bounded by 120 ×
                // 60 frames.
                Mouse.current.leftButton.SetPressed(hud.Reel.Tension < 0.7f);
                Frames(1);
            }
            Mouse.current.leftButton.SetPressed(false);
            Frames(1);
            Assert.Equal(FishingService.StateNone, service.LocalState);
            Assert.Equal("Есть улов!", hud.LastMessage);
            // The last chat line must read as the host's name, the fish's shown name and a weight
            // with one decimal in kilograms.
            var caught = System.Text.RegularExpressions.Regex.Match(Lines(Chat).Last(), $"^{host.PlayerName} поймал: (.+), (\\d+\\.\\d) кг$");
            Assert.True(caught.Success, Lines(Chat).Last());
            // The fish is found by comparing each kind's localized "fish." + Id text with the name
            // in chat; Single fails unless exactly one matches.
            FishingConfig.Fish fish = service.Config.Catch.Single(f => Loc.T("fish." + f.Id) == caught.Groups[1].Value);
            // The weight is parsed with the invariant culture, so the decimal point reads the same
            // on any machine, and it must fall within that kind's range.
            Assert.InRange(float.Parse(caught.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), fish.MinKg, fish.MaxKg);
            Assert.Empty(Errors);
        }

        /// <summary>
        /// Winter ends the pier cast, closes the first spot and opens the second; the stone then
        /// brings summer back.
        /// </summary>
        [Fact]
        public void TheSeasonStoneBringsWinterWhichFreezesThePierAndOpensTheIceHole()
        {
            NetworkPlayer host = HostWithPlayer();
            var service = UnityEngine.Object.FindAnyObjectByType<FishingService>();
            var hud = UnityEngine.Object.FindAnyObjectByType<FishingHud>();
            var season = ServiceLocator.Get<ISeasonService>();
            PlaceAt(host, Find("FishingPier").transform.position);
            LookAt(host, Find("FishingSpot0").transform.position);
            Press(Key.E);
            Assert.Equal(FishingService.StateWaiting, service.LocalState);
            var spots = UnityEngine.Object.FindObjectsByType<FishingSpotButton>(FindObjectsSortMode.None);
            // In summer the second spot cannot be used.
            Assert.False(spots.Single(s => s.name == "FishingSpot1").CanInteract(new InteractionContext()));

            LookAt(host, Find("SeasonStone").transform.position);
            Assert.Equal("наступить зиме", Part<Interactor>(host).Current.Prompt);
            Press(Key.E);
            // Pressing the stone turns winter on at once.
            Assert.True(season.IsWinter);
            // 0.6 s later the running cast is dropped with the winter message, and the two spots
            // swap which one is open.
            Seconds(0.6f);
            Assert.Equal(FishingService.StateNone, service.LocalState);
            Assert.Equal("Зима: здесь лёд, лови в лунке", hud.LastMessage);
            Assert.False(spots.Single(s => s.name == "FishingSpot0").CanInteract(new InteractionContext()));
            Assert.True(spots.Single(s => s.name == "FishingSpot1").CanInteract(new InteractionContext()));

            LookAt(host, Find("SeasonStone").transform.position);
            // The stone's prompt now offers summer, and pressing it ends winter.
            Assert.Equal("вернуть лето", Part<Interactor>(host).Current.Prompt);
            Press(Key.E);
            Assert.False(season.IsWinter);
        }
    }

    /// <summary>
    /// Requests the server must refuse or settle against the player: leaving a bout, bad or early
    /// shots and wrong casts.
    /// </summary>
    public class NaadymServerRuleTests : NaadymTest
    {
        [Fact]
        public void AKhureshFighterWhoLeavesHandsHisRivalTheBoutAndItsWinAtOnce()
        {
            // A host and two named guests make three fighters, so one of them waits out the first
            // round.
            HostWithPlayer();
            Guest(out NetworkConnection first, "Первый");
            Guest(out NetworkConnection second, "Второй");
            ActivityRunner runner = Play("Khuresh", first, second);
            var khuresh = runner.GetComponent<KhureshActivity>();
            Seconds(3.1f);
            Assert.Equal(KhureshActivity.StageFight, khuresh.Stage);

            // The leaver is whichever fighter is not the host, client 0, so he can be made to
            // leave through his connection.
            int leaver = khuresh.FighterA != 0 ? khuresh.FighterA : khuresh.FighterB;
            int rival = leaver == khuresh.FighterA ? khuresh.FighterB : khuresh.FighterA;
            // The connection whose ClientId matches the leaver sends the leave.
            As(leaver == first.ClientId ? first : second, runner.RequestLeave);
            // Two frames later the bout is over: the rival wins it, gets a score of 1, and the
            // leaver is marked Left.
            Frames(2);
            Assert.Equal(KhureshActivity.StagePause, khuresh.Stage);
            Assert.Equal(rival, khuresh.LastWinner);
            Assert.Equal(1f, runner.Ranking.Single(e => e.ClientId == rival).Score);
            Assert.True(runner.Ranking.Single(e => e.ClientId == leaver).Left);

            // The bye waited out the first round: the rival meets him next.
            Seconds(3.1f);
            // After the pause the second match includes the rival, facing the player who had the
            // bye.
            Assert.Equal(2, khuresh.Match);
            Assert.Contains(rival, new[] { khuresh.FighterA, khuresh.FighterB });
        }

        /// <summary>
        /// Only a participant's shots count, and only with a real direction, after the cooldown and
        /// while arrows remain.
        /// </summary>
        [Fact]
        public void TheServerRefusesArrowsFromOutsidersEarlyShotsBlankAimsAndEmptyQuivers()
        {
            HostWithPlayer();
            Guest(out NetworkConnection connection);
            Guest(out NetworkConnection outsider, "Зритель");
            ActivityRunner runner = Play("Archery", connection);
            var archery = runner.GetComponent<ArcheryActivity>();
            // Arrows are counted by object name, and marker keeps the count from before the shots
            // so only new arrows count.
            int Named() => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == "Arrow");
            int marker = Named();
            int Arrows() => Named() - marker;

            // A shot from a player outside the activity and a shot with a zero direction both make
            // no arrow.
            As(outsider, () => archery.RequestShoot(Vector3.forward, 1f));
            As(connection, () => archery.RequestShoot(Vector3.zero, 1f));
            Frames(1);
            Assert.Equal(0, Arrows());
            // Each round fires twice with no wait, so the second shot falls inside the cooldown;
            // the extra round meets an empty quiver, so exactly Config.Arrows arrows appear.
            for (int shot = 0; shot < archery.Config.Arrows + 1; shot++)
            {
                As(connection, () => archery.RequestShoot(Vector3.up, 1f));
                As(connection, () => archery.RequestShoot(Vector3.up, 1f));
                Seconds(archery.Config.ShotCooldown + 0.1f);
            }
            Assert.Equal(archery.Config.Arrows, Arrows());
            // Shots straight up score nothing.
            Assert.Equal(0f, runner.Ranking.Single(e => e.ClientId == connection.ClientId).Score);
        }

        /// <summary>
        /// A cast from away from the pier, a cast onto a spot in use, a strike before the bite, a
        /// strike after the hook window and walking away all end with no fish.
        /// </summary>
        [Fact]
        public void FishingRefusesAFarCastAndABusySpotAndLosesTheFishToAnEarlyOrLateStrikeOrWalkingAway()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            var service = UnityEngine.Object.FindAnyObjectByType<FishingService>();
            var hud = UnityEngine.Object.FindAnyObjectByType<FishingHud>();
            Vector3 pier = Find("FishingPier").transform.position;

            // Before going to the pier the host's cast is refused and the state stays None.
            service.RequestCast(0);
            Assert.Equal(FishingService.StateNone, service.LocalState);

            PlaceAt(host, pier);
            PlaceAt(guest, pier + new Vector3(1f, 0f, 0f));
            LookAt(host, Find("FishingSpot0").transform.position);
            Press(Key.E);
            // The guest, a metre away, asks for the spot the host already holds; the host's second
            // E then winds in, and the spot is free, so the guest's cast did not take it.
            As(connection, () => service.RequestCast(0));
            Press(Key.E);
            Assert.Equal(FishingService.StateNone, service.LocalState);
            Assert.False(service.IsSpotBusy(0));

            Press(Key.E);
            // Striking right after the cast, before any bite, loses the fish.
            Click(Mouse.current.leftButton);
            Assert.Equal("Рано подсёк — рыба ушла", hud.LastMessage);

            Press(Key.E);
            for (int i = 0; i < 11 * 60 && service.LocalState == FishingService.StateWaiting; i++) Frames(1);
            // After the bite the test waits longer than HookWindow without striking, so the fish
            // is lost.
            Seconds(service.Config.HookWindow + 0.3f);
            Assert.Equal(FishingService.StateNone, service.LocalState);
            Assert.Equal("Не успел подсечь — рыба ушла", hud.LastMessage);

            Press(Key.E);
            // Moving 10 m from the pier during a cast winds the line in within 0.6 s.
            PlaceAt(host, pier + new Vector3(0f, 0f, -10f));
            Seconds(0.6f);
            Assert.Equal(FishingService.StateNone, service.LocalState);
            Assert.Equal("Ты отошёл от места — удочка смотана", hud.LastMessage);
        }
    }

    /// <summary>
    /// Pure rule checks on the standings, bracket, bout, ballistics, chart, judge, catch and reel,
    /// with no scene.
    /// </summary>
    public class NaadymRuleTests
    {
        /// <summary>
        /// Builds a ScoreEntry from a name, a place and whether the player left.
        /// </summary>
        static ScoreEntry Entry(string name, int place, bool left = false) => new() { Name = name, Place = place, Left = left };

        [Fact]
        public void StandingsGiveFiveThreeAndTwoForTheTopPlacesOneForTakingPartAndNoneToLeavers()
        {
            // The first event gives 5, 3, 2 and 1 for places 1 to 4 and nothing to the leaver
            // although his place is 1; the empty event does not count; in the second event first
            // place adds 5, fourth adds 1, and the entry with an empty name makes no row.
            var standings = new NaadymStandings();
            standings.Add(new[] { Entry("Аня", 1), Entry("Боря", 2), Entry("Вера", 3), Entry("Гоша", 4), Entry("Дина", 1, left: true) });
            standings.Add(Array.Empty<ScoreEntry>());
            standings.Add(new[] { Entry("Гоша", 1), Entry("Аня", 4), Entry("", 2) });
            Assert.Equal(2, standings.EventsPlayed);
            Assert.Equal(new[] { ("Аня", 6, 1, 2), ("Гоша", 6, 1, 2), ("Боря", 3, 0, 1), ("Вера", 2, 0, 1), ("Дина", 0, 0, 1) },
                standings.Sorted().Select(r => (r.Name, r.Points, r.Wins, r.Events)));
            // Place 0 still earns the 1 point for taking part.
            Assert.Equal(1, NaadymStandings.PointsFor(0));

            // Clear empties the rows and resets the event count to zero.
            standings.Clear();
            Assert.Empty(standings.Sorted());
            Assert.Equal(0, standings.EventsPlayed);
        }

        [Fact]
        public void TheBracketPairsBySeedGivesAByeCreditsWalkoversAndIgnoresStaleReports()
        {
            int[] players = { 1, 2, 3 };
            // Two brackets built from the same players and seed 42 must open with the same pair.
            var bracket = new KhureshBracket(players, 42);
            var again = new KhureshBracket(players, 42);
            Assert.True(bracket.TryGetMatch(out int a, out int b));
            Assert.True(again.TryGetMatch(out int a2, out int b2));
            Assert.Equal((a, b), (a2, b2));
            // With three players the one not in the first match has the bye.
            int bye = players.Single(p => p != a && p != b);

            // A winner report for a player not in the current match is ignored, and the match
            // stays the same.
            bracket.ReportWinner(bye);
            Assert.Equal((a, b), bracket.TryGetMatch(out int x, out int y) ? (x, y) : default);
            // Removing a fighter in the match hands the other a walkover win and moves the bracket
            // to round 2.
            bracket.Remove(b);
            Assert.Equal(1, bracket.WinsOf(a));
            Assert.Equal(2, bracket.RoundNumber);
            Assert.True(bracket.TryGetMatch(out x, out y));
            // Round 2 pairs the walkover winner with the player who had the bye.
            Assert.Equal(new[] { a, bye }, new[] { x, y });
            bracket.ReportWinner(bye);
            Assert.Equal(bye, bracket.Champion);
            Assert.True(bracket.IsFinished);
            // A bracket of one player has him as champion from the start.
            Assert.Equal(1, new KhureshBracket(new[] { 7 }, 1).Champion == 7 ? 1 : 0);
        }

        [Fact]
        public void ABoutIsLostByAFallOrARingOutAndTiesAndTimeUpGoToTheFighterNearerTheMiddle()
        {
            // A result of -1 means no decision; setting the first flag of fighter 0 gives the bout
            // to fighter 1, and setting the second flag of fighter 1 gives it to fighter 0.
            Assert.Equal(-1, KhureshRules.Decide(false, false, 1f, false, false, 3f, false));
            Assert.Equal(1, KhureshRules.Decide(true, false, 0f, false, false, 3f, false));
            Assert.Equal(0, KhureshRules.Decide(false, false, 3f, false, true, 5f, false));
            // When both fighters have a flag set, the one at the smaller distance wins: 2 against
            // 1 gives fighter 1.
            Assert.Equal(1, KhureshRules.Decide(true, false, 2f, false, true, 1f, false));
            // With only the last flag set the smaller distance wins too, and equal distances, 2
            // and 2, give fighter 0.
            Assert.Equal(1, KhureshRules.Decide(false, false, 2f, false, false, 1f, true));
            Assert.Equal(0, KhureshRules.Decide(false, false, 2f, false, false, 2f, true));
        }

        [Fact]
        public void ArrowsScoreByRingFlyFasterWithTheDrawAndOnlyHitATargetFromItsFace()
        {
            var config = ScriptableObject.CreateInstance<NaadymConfig>();
            // Points by hit distance and radius: 0 gives 10, 0.25 gives 8 and exactly the radius
            // gives 1; 1.01 outside and a zero radius give 0.
            Assert.Equal(new[] { 10, 8, 1, 0, 0 }, new[] { (0f, 1f), (0.25f, 1f), (1f, 1f), (1.01f, 1f), (0f, 0f) }.Select(h => ArcheryBallistics.Points(h.Item1, h.Item2)));
            // A draw of 0 gives MinSpeed and a draw of 5 gives MaxSpeed.
            Assert.Equal(config.MinSpeed, ArcheryBallistics.Speed(0f, config));
            Assert.Equal(config.MaxSpeed, ArcheryBallistics.Speed(5f, config));

            Vector3 target = new(0f, 1.5f, 20f), face = new(0f, 0f, -1f);
            // Launched from (0, 1.5, 0) at 40 m/s along z, the arrow reaches the face plane at z =
            // 20 after 20 / 40 = 0.5 s, and the hit height matches PositionAt for that time.
            Assert.True(ArcheryBallistics.HitPlane(new Vector3(0f, 1.5f, 0f), new Vector3(0f, 3f, 40f), Vector3.zero, target, face, -1.5f, out float time, out Vector3 hit));
            Assert.Equal(0.5f, time, 2);
            Assert.Equal(ArcheryBallistics.PositionAt(new Vector3(0f, 1.5f, 0f), new Vector3(0f, 3f, 40f), Vector3.zero, time).y, hit.y, 2);
            // An arrow coming from behind the face is no hit, even on a straight line to the
            // target.
            Assert.False(ArcheryBallistics.HitPlane(new Vector3(0f, 1.5f, 40f), new Vector3(0f, 3f, -40f), Vector3.zero, target, face, -1.5f, out _, out _));
            // A steep downward launch, at y = 1.5 − 5 × 5 = −23.5 by the time it reaches z = 20
            // even before further drop, is also no hit.
            Assert.False(ArcheryBallistics.HitPlane(new Vector3(0f, 1.5f, 0f), new Vector3(0f, -5f, 4f), Vector3.zero, target, face, -1.5f, out _, out _));
        }

        [Fact]
        public void TheChartFollowsItsSeedAndPressesAreJudgedInWidenedWindows()
        {
            // A chart depends only on its seed: the same seed gives an equal chart, another seed a
            // different one.
            var chart = KhoomeiChart.Generate(7, 60f, 70f, 110f, 3f);
            Assert.Equal(chart, KhoomeiChart.Generate(7, 60f, 70f, 110f, 3f));
            Assert.NotEqual(chart, KhoomeiChart.Generate(8, 60f, 70f, 110f, 3f));
            // The first note sits at the last argument, 3.
            Assert.Equal(3f, chart[0].Time);
            // Gaps between notes run from half a beat at 110 per minute, about 0.27 s, to a full
            // beat at 70, about 0.86 s.
            Assert.All(chart.Zip(chart.Skip(1)), pair => Assert.InRange(pair.Second.Time - pair.First.Time, 60f / 110f / 2f, 60f / 70f));
            Assert.All(chart, note => Assert.InRange(note.Lane, 0, KhoomeiChart.Lanes - 1));

            // Timing errors of 0 and 0.24 s score 3, 0.25 and 0.33 s score 1, and 0.34 s scores 0.
            Assert.Equal(new[] { 3, 3, 1, 1, 0 }, new[] { 0f, 0.24f, 0.25f, 0.33f, 0.34f }.Select(error => KhoomeiJudge.Points(10f, 10f - error, 0.15f)));
            // With a third argument of -1 a 0.1 s error scores only 1, not 3.
            Assert.Equal(1, KhoomeiJudge.Points(10f, 10.1f, -1f));
            // A note at 10 is still playable at time 2 but no longer at 10.34.
            Assert.True(KhoomeiJudge.StillPlayable(10f, 2f, 0.15f));
            Assert.False(KhoomeiJudge.StillPlayable(10f, 10.34f, 0.15f));
        }

        [Fact]
        public void TheCatchIsPickedByWeightAndTheReelLandsOrSnapsByTensionAndDifficulty()
        {
            // Weights 1, 0 and 3 sum to 4: rolls up to 0.25 pick the first kind, and 0.26 × 4 =
            // 1.04 passes it, skips the zero-weight kind and lands on the third.
            FishingConfig.Fish[] fish = { new("a", 1f, 0f, 1f, 0f), new("b", 0f, 0f, 1f, 0f), new("c", 3f, 0f, 1f, 0f) };
            Assert.Equal(new[] { 0, 0, 2, 2 }, new[] { 0.0, 0.25, 0.26, 0.999 }.Select(roll => FishingConfig.Pick(fish, roll)));

            var easy = new ReelModel(0f);
            // With difficulty 0, steady reeling in 1/60 s steps lands the fish within 240 steps.
            for (int i = 0; i < 240 && !easy.Done; i++) easy.Step(1f / 60f, true, 1f);
            Assert.True(easy.Caught);
            // A step after the catch leaves progress at 1.
            easy.Step(1f, false, 0f);
            Assert.Equal(1f, easy.Progress);

            var hard = new ReelModel(1f);
            hard.Step(0.5f, true, 0f);
            // A hard fish reeled for half a second and then released goes back to zero tension but
            // keeps its progress.
            hard.Step(0.5f, false, 0f);
            Assert.Equal(0f, hard.Tension);
            Assert.True(hard.Progress > 0f);
            // Reeling hard at this difficulty snaps the line within 60 steps, and the fish is not
            // caught.
            for (int i = 0; i < 60 && !hard.Done; i++) hard.Step(1f / 60f, true, 1f);
            Assert.True(hard.Snapped);
            Assert.False(hard.Caught);
        }
    }
}
