using System;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Object.Delegating;
using MineRex.Activities;
using MineRex.Activities.Rayon;
using MineRex.Interaction;
using MineRex.Vehicles;
using MineRex.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The yard in the hosted world: the squat game at its station, the Tolob crowd with its HUD,
    /// the club guard, played by the host and simulated players.
    /// </summary>
    public abstract class RayonTest : NaadymTest
    {
        protected static TolobCrowd Crowd => UnityEngine.Object.FindAnyObjectByType<TolobCrowd>();

        /// <summary>Sets a serialized field of the crowd's config, as its asset would.</summary>
        protected static void Tune(string field, object value)
        {
            object config = typeof(TolobCrowd).GetField("_config", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Crowd);
            typeof(TolobCrowdConfig).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(config, value);
        }

        /// <summary>Steps frames until the condition holds or the seconds run out.</summary>
        protected static bool Until(Func<bool> condition, float seconds)
        {
            for (int i = 0; i < seconds * 60f; i++)
            {
                if (condition()) return true;
                Frames(1);
            }
            return condition();
        }

        /// <summary>A guest's client sends his state: squatting or standing.</summary>
        protected static void Squats(NetworkPlayer guest, NetworkConnection connection, bool squatting)
        {
            using (RpcCaller.SpeakFor(connection))
                Rpc(Part<PlayerNetworkSync>(guest), "ServerReceiveSnapshot", new PlayerSnapshot { Grounded = true, Crouching = squatting });
        }

        /// <summary>The server sends a guest to a point and his client arrives there.</summary>
        protected static void Arrive(NetworkPlayer guest, Vector3 at)
        {
            guest.ServerTeleport(at, Quaternion.identity);
            guest.transform.position = at;
            Frames(2);
        }

        protected static float Flat(Vector3 offset) => new Vector2(offset.x, offset.z).magnitude;

        protected static Vector3 Centroid(TolobCrowd crowd) => crowd.Tolobs.Aggregate(Vector3.zero, (sum, t) => sum + t.position) / crowd.Tolobs.Count;

        /// <summary>The host steps up to the crowd and it comes for him at once (its first pause skipped); it asks.</summary>
        protected static void Asked(NetworkPlayer host, TolobCrowd crowd)
        {
            PlaceAt(host, Centroid(crowd) + new Vector3(0f, 0.9f, -4f));
            crowd.TriggerNowForTests();
            Assert.True(Until(() => crowd.ServerState == TolobCrowd.StateAsk, 12f));
            Frames(1);
        }

        /// <summary>Swings at a Tolob's chest as the mouse would and waits out the cooldown.</summary>
        protected static void Punch(NetworkPlayer player, Transform tolob)
        {
            LookAt(player, tolob.position + Vector3.up * 1.1f);
            Click(Mouse.current.leftButton);
            Seconds(Part<PlayerCombat>(player).Config.PunchCooldown);
        }

        protected static Vehicle Car => Find("Priora").GetComponent<Vehicle>();

        /// <summary>The host walks up to the Priora's driver door, presses E on its handle and turns the radio on with R.</summary>
        protected static void DriveWithMusic(NetworkPlayer host)
        {
            PlaceAt(host, Car.transform.TransformPoint(new Vector3(-2.3f, 0.9f, 0f)));
            LookAt(host, Find("DoorHandle 0").transform.position);
            Press(Key.E);
            Assert.Equal(0, Car.LocalSeat);
            Press(Key.R);
            Assert.True(Car.GetComponent<CarRadio>().IsPlaying);
        }

        protected static string Bubble(Transform tolob) => tolob.Find(TolobView.BubbleName).GetComponent<TMPro.TMP_Text>().text;
    }

    public class RayonJobTests : RayonTest
    {
        [Fact]
        public void SquattersOnTheCardboardsAreShovedByTolobs_WhoFallsOrStandsIsOutAndTheLastOneIsChampion()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection first);
            NetworkPlayer second = Guest(out NetworkConnection other, "Гость 2");
            var squat = Station("Squat").GetComponent<SquatActivity>();
            var hud = UnityEngine.Object.FindAnyObjectByType<SquatHud>();
            int spoke = 0;
            squat.TolobSpoke += _ => spoke++;

            ActivityRunner runner = Play("Squat", first, other);
            Assert.Equal(SquatActivity.PhaseSitDown, squat.Phase);
            Assert.Equal("Садись на корточки на картонку: 4", hud.Text);
            // Each is sent to his cardboard in the order they joined; the guests' clients arrive there.
            Assert.True(Flat(host.transform.position - squat.Cardboards[0].position) < 0.1f);
            guest.transform.position = squat.Cardboards[1].position + Vector3.up * 0.9f;
            second.transform.position = squat.Cardboards[2].position + Vector3.up * 0.9f;

            Keyboard.current.SetKey(Key.LeftCtrl, true);
            Squats(guest, first, true);
            Squats(second, other, true);
            Seconds(4.1f);
            Assert.Equal(SquatActivity.PhasePlaying, squat.Phase);
            Assert.StartsWith("Сидишь: 0 с", hud.Text);

            // A Tolob walks up to each squatter in turn and shoves: the host staggers or falls.
            var movement = Part<PlayerMovement>(host);
            var ragdoll = Part<RagdollController>(host);
            Assert.True(Until(() => movement.IsStaggered || ragdoll.IsRagdolled, 40f), $"out {squat.IsOut(host.OwnerId)} spoke {spoke} sitting {squat.StillSitting} at {host.transform.position} tolobs {string.Join(",", squat.Tolobs.Select(t => t.position))}");
            Assert.True(spoke > 0);
            Assert.Contains(squat.Tolobs, t => Flat(t.position - host.transform.position) < 2f);
            Assert.Equal("Братан, закурить есть?", squat.Tolobs.Select(Bubble).First(s => s.Length > 0));

            // Knocked over or not, he falls (G): out, while the other two squat on.
            if (!squat.IsOut(host.OwnerId)) Press(Key.G);
            Frames(1);
            Assert.True(squat.IsOut(host.OwnerId));
            Assert.Equal(ActivityState.Running, runner.State);
            Assert.StartsWith("Ты выбыл", hud.Text);
            Assert.Contains($"{host.PlayerName} упал с картонки", hud.FeedText);

            // The second guest stands up: out too, and the first is the yard's champion.
            Seconds(1f);
            Squats(second, other, false);
            Seconds(0.6f);
            Assert.Equal(ActivityState.Results, runner.State);
            var places = runner.Ranking.ToDictionary(e => e.ClientId);
            Assert.Equal(1, places[guest.OwnerId].Place);
            Assert.Equal(2, places[second.OwnerId].Place);
            Assert.Equal(3, places[host.OwnerId].Place);
            Assert.Equal(places[second.OwnerId].Score + 10f, places[guest.OwnerId].Score, 3);
            Assert.True(places[second.OwnerId].Score > places[host.OwnerId].Score);
            Assert.Empty(Errors);
        }

        [Fact]
        public void TheCrowdAsksAndKey2TalksThemIntoAnEscort_TheStandingItEarnsStretchesTheirPause()
        {
            NetworkPlayer host = HostWithPlayer();
            TolobCrowd crowd = Crowd;
            var hud = UnityEngine.Object.FindAnyObjectByType<TolobCrowdHud>();
            Tune("_minInterval", 10f);
            Tune("_maxInterval", 10f);
            crowd.ForcedEncounterForTests = TolobEncounter.Smoke;
            crowd.ForcedRollForTests = 0f;

            Asked(host, crowd);
            Assert.Equal("Братан, закурить есть? (8 с)\n<size=80%>1 — не курю · 2 — поговорить</size>", hud.Text);
            Assert.Equal("Братан, закурить есть?", Bubble(crowd.Tolobs[crowd.AskerForTests]));
            Assert.True(Flat(Centroid(crowd) - host.transform.position) < 3f);
            Press(Key.Digit2);
            Assert.Equal(TolobCrowd.StateEscort, crowd.ServerState);
            Assert.Equal("Разговорились — толобы провожают тебя\n<size=80%>Репутация во дворе: +2</size>", hud.Text);

            // He walks off, the crowd goes back and asks again after its pause.
            Assert.Equal(10f, LeaveAndWait(host, crowd, hud), 0);
            Press(Key.Digit2);
            Assert.EndsWith("Репутация во дворе: +4</size>", hud.Text);
            // Now a friend of the yard: they leave him be longer.
            Assert.Equal(16f, LeaveAndWait(host, crowd, hud), 0);
            Assert.Empty(Errors);
        }

        /// <summary>The player walks far off, the crowd gives up and goes home; he comes back and it asks once its pause is over: the pause.</summary>
        static float LeaveAndWait(NetworkPlayer host, TolobCrowd crowd, TolobCrowdHud hud)
        {
            PlaceAt(host, new Vector3(0f, 0.9f, 0f));
            Assert.Equal("Толобы уходят", hud.Text);
            Assert.True(Until(() => crowd.ServerState == TolobCrowd.StateIdle, 30f));
            float idle = Time.time;
            PlaceAt(host, Centroid(crowd) + new Vector3(0f, 0.9f, -4f));
            Assert.True(Until(() => crowd.ServerState == TolobCrowd.StateApproach, 30f));
            float pause = Time.time - idle;
            Assert.True(Until(() => crowd.ServerState == TolobCrowd.StateAsk, 12f));
            Frames(1);
            return pause;
        }

        [Fact]
        public void Key1RefusesAndEarnsAShoveAfterTheWarning_AFriendAtHisSideMakesThemLoseInterest()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            TolobCrowd crowd = Crowd;
            var hud = UnityEngine.Object.FindAnyObjectByType<TolobCrowdHud>();
            Tune("_minInterval", 10f);
            Tune("_maxInterval", 10f);
            crowd.ForcedEncounterForTests = TolobEncounter.Smoke;
            crowd.ForcedRollForTests = 0f;

            Asked(host, crowd);
            // The guest far off can't answer for him.
            As(connection, () => crowd.RequestChoice(SmokeChoice.Talk));
            Frames(1);
            Assert.Equal(TolobCrowd.StateAsk, crowd.ServerState);
            Press(Key.Digit1);
            Assert.Equal(TolobCrowd.StateWarning, crowd.ServerState);
            Assert.Equal("Толобы сейчас толкнут — отойди", hud.Text);
            Seconds(1.4f);
            Assert.True(Part<RagdollController>(host).IsRagdolled);
            Assert.Equal("Толобы тебя толкнули\n<size=80%>Репутация во дворе: 0</size>", hud.Text);

            // Next time the guest stands by him: the crowd loses interest at once.
            Assert.True(Until(() => crowd.ServerState == TolobCrowd.StateIdle, 30f));
            Seconds(3f);
            Vector3 by = Centroid(crowd) + new Vector3(0f, 0.9f, -4f);
            PlaceAt(host, by);
            Arrive(guest, by + new Vector3(1f, 0f, -1f));
            SmokeOutcome outcome = SmokeOutcome.None;
            crowd.LocalOutcome += o => outcome = o;
            Assert.True(Until(() => crowd.ServerState == TolobCrowd.StateLeave, 30f));
            Assert.Equal(SmokeOutcome.LostInterest, outcome);
            Assert.Equal("Толобы уходят", hud.Text);
            Assert.Empty(Errors);
        }

        [Fact]
        public void AKnifeInATolobSetsTheCrowdChasingTheKiller_TheyShoveHimDownAndHisStandingSinks()
        {
            NetworkPlayer host = HostWithPlayer();
            TolobCrowd crowd = Crowd;
            var hud = UnityEngine.Object.FindAnyObjectByType<TolobCrowdHud>();
            var combat = Part<PlayerCombat>(host);
            GameObject beer = Find("Beer");
            LookAt(host, beer.transform.position);
            Press(Key.E);
            beer.transform.position += Vector3.up * 0.5f;
            Press(Key.Q);
            Press(Key.Q);
            Assert.True(combat.KnifeOut);

            Transform tolob = crowd.Tolobs[0];
            PlaceAt(host, tolob.position + new Vector3(0f, 0.9f, -1.2f));
            LookAt(host, tolob.position + Vector3.up * 1.1f);
            Click(Mouse.current.leftButton);
            Assert.Equal(TolobCrowd.StateChase, crowd.ServerState);
            Assert.Equal("Толобы гонятся за тобой!", hud.Text);
            Assert.Equal(-3f, crowd.ReputationForTests(host.OwnerId), 1);
            Assert.True(Until(() => Part<RagdollController>(host).IsRagdolled, 4f));
            Assert.All(crowd.Tolobs.Where((t, i) => !crowd.Tolobs[i].GetComponent<TolobNpc>().IsDown),
                t => Assert.True(Flat(t.position - host.transform.position) < 4f));

            // The mob gives up after its time.
            Assert.True(Until(() => crowd.ServerState != TolobCrowd.StateChase, 26f));
            Assert.Equal("Толобы уходят", hud.Text);
            Assert.Empty(Errors);
        }

        [Fact]
        public void FistsKnockATolobDownAnnouncedInChat_HeLiesTheKnockOutOutAndGetsUpWhole()
        {
            NetworkPlayer host = HostWithPlayer();
            var squat = Station("Squat").GetComponent<SquatActivity>();
            // One who stands his ground rather than running off.
            Transform tolob = squat.Tolobs.First(t => t.GetComponent<TolobNpc>().FightsBack());
            var npc = tolob.GetComponent<TolobNpc>();
            PlaceAt(host, tolob.position + new Vector3(0f, 0.9f, -1.2f));

            Punch(host, tolob);
            Assert.Equal(80f, npc.Health);
            for (int i = 0; i < 4; i++) Punch(host, tolob);
            Assert.True(npc.IsDown);
            Assert.Equal($"{host.PlayerName} вырубил толоба", Chat.History.Last().Describe());
            Frames(10);
            Assert.Equal(1f, tolob.GetComponentInChildren<Animator>().GetFloat(TolobAnimator.DownParam));

            // Lying, he takes no more blows; when the knock-out is over he stands up whole.
            Punch(host, tolob);
            Assert.Equal(0f, npc.Health);
            Seconds(10f);
            Assert.True(npc.IsDown);
            Seconds(1.5f);
            Assert.False(npc.IsDown);
            Assert.Equal(100f, npc.Health);
            Frames(10);
            Assert.Equal(0f, tolob.GetComponentInChildren<Animator>().GetFloat(TolobAnimator.DownParam));
            Assert.Empty(Errors);
        }

        [Fact]
        public void HitATolobAndHisMatesTakeUpBottlesAndSticks_RingTheAttackerAndShoveHimDown()
        {
            NetworkPlayer host = HostWithPlayer();
            TolobCrowd crowd = Crowd;
            var hud = UnityEngine.Object.FindAnyObjectByType<TolobCrowdHud>();
            crowd.ForcedRollForTests = 0f;
            Transform tolob = crowd.Tolobs[0];
            PlaceAt(host, tolob.position + new Vector3(0f, 0.9f, -1.2f));

            Punch(host, tolob);
            Assert.Equal("Толобы сейчас толкнут — отойди", hud.Text);
            Frames(5);
            var armed = crowd.Tolobs.Select(t => t.GetComponent<TolobProps>()).Where(p => p.Shown == TolobPropKind.Stick || p.Shown == TolobPropKind.Bottle).ToList();
            Assert.NotEmpty(armed);
            Assert.All(armed, p => Assert.True(p.transform.Find("Body/Art/Socket_Hand_R/Prop_" + p.Shown).gameObject.activeSelf));
            Assert.True(Until(() => Part<RagdollController>(host).IsRagdolled, 5f));
            Assert.True(crowd.GroupShovesForTests > 0);
            Assert.Empty(Errors);
        }

        [Fact]
        public void ATolobAGuestKnocksDownIsHelpedUpByAMateBeforeHisKnockOutIsOver()
        {
            HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            TolobCrowd crowd = Crowd;
            crowd.ForcedRollForTests = 1f;
            int index = Enumerable.Range(0, crowd.Tolobs.Count).First(i => crowd.Tolobs[i].GetComponent<TolobNpc>().FightsBack(crowd.Traits[i]));
            Transform tolob = crowd.Tolobs[index];
            var npc = tolob.GetComponent<TolobNpc>();
            Arrive(guest, tolob.position + new Vector3(0f, 0.9f, -1.2f));

            for (int i = 0; i < 5; i++)
            {
                using (RpcCaller.SpeakFor(connection)) Rpc(Part<PlayerCombat>(guest), "ServerAttackRpc", tolob.position - guest.transform.position);
                Seconds(Part<PlayerCombat>(guest).Config.PunchCooldown + 0.05f);
            }
            Assert.True(npc.IsDown, $"{npc.Health} {guest.transform.position} {tolob.position} {Part<PlayerCombat>(guest).State}");
            Assert.Equal("Гость вырубил толоба", Chat.History.Last().Describe());
            float down = Time.time;
            Assert.Contains(Enumerable.Range(0, crowd.Tolobs.Count), i => crowd.AssistForTests(i) == 2);
            Assert.True(Until(() => !npc.IsDown, 10f));
            Assert.InRange(Time.time - down, 5.5f, 8f);
            Assert.Empty(Errors);
        }

        [Fact]
        public void TheCrowdSpitsAndBrawls_ItsVoicesAndBlowsAreHeardNearby()
        {
            NetworkPlayer host = HostWithPlayer();
            TolobCrowd crowd = Crowd;
            var heard = new System.Collections.Generic.List<TolobSoundKind>();
            Action<TolobSoundKind, Vector3> listen = (kind, _) => heard.Add(kind);
            TolobSounds.Played += listen;
            try
            {
                PlaceAt(host, Centroid(crowd) + new Vector3(0f, 0.9f, -5f));
                Assert.True(Until(() => heard.Contains(TolobSoundKind.Spit), 21f));
                Assert.Contains(UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None),
                    a => a.name == "One shot audio" && a.clip.name.StartsWith("Tolob_Spit:"));
                Assert.True(SpitMark.Count > 0);

                // One sneaks up on another and knocks him down, then runs off; he gets up later.
                Assert.True(crowd.TriggerBrawlForTests());
                (int aggressor, int victim) = crowd.BrawlForTests;
                var npc = crowd.Tolobs[victim].GetComponent<TolobNpc>();
                Assert.True(Until(() => npc.IsDown, 12f));
                Assert.True(crowd.IsFleeingForTests(aggressor));
                Frames(5);
                Assert.Contains(TolobSoundKind.Hit, heard);
                Assert.Contains(TolobSoundKind.Fall, heard);
                Assert.True(Until(() => !npc.IsDown, 7f));
                Assert.Empty(Errors);
            }
            finally { TolobSounds.Played -= listen; }
        }

        [Fact]
        public void ByNightTheCrowdWalksTheYardGroundToTheBenchesObeliskAndClubAroundTheObelisk()
        {
            HostWithPlayer();
            TolobCrowd crowd = Crowd;
            UnityEngine.Object.FindAnyObjectByType<MineRex.World.DayNightCycle>().HourOverride = 23f;
            var markers = UnityEngine.Object.FindObjectsByType<TolobPlaceMarker>(FindObjectsSortMode.None);
            Bounds obelisk = Find("Obelisk").GetComponent<Collider>().bounds;
            for (int frame = 0; frame < 40 * 60; frame++)
            {
                Frames(1);
                foreach (Transform tolob in crowd.Tolobs)
                {
                    Assert.False(obelisk.Contains(tolob.position + Vector3.up), tolob.name + " walked through the obelisk");
                    Assert.InRange(tolob.position.y, -0.05f, 0.1f);
                }
            }
            var night = new[] { TolobPlaceKind.Benches, TolobPlaceKind.Obelisk, TolobPlaceKind.Club };
            Assert.All(crowd.Tolobs, t => Assert.Contains(markers, m => night.Contains(m.Kind) && Flat(t.position - m.transform.position) <= m.Radius * 2f + 0.5f));
            Assert.Empty(Errors);
        }

        [Fact]
        public void TheClubGuardTurnsToThePlayerAndAnswersEachPressOfEWithHisNextLine()
        {
            NetworkPlayer host = HostWithPlayer();
            Transform guard = Find("ClubGuard").transform;
            var bubble = guard.Find("Bubble").GetComponent<TMPro.TMP_Text>();
            var heard = new System.Collections.Generic.List<TolobSoundKind>();
            Action<TolobSoundKind, Vector3> listen = (kind, _) => heard.Add(kind);
            TolobSounds.Played += listen;
            try
            {
                PlaceAt(host, guard.position + new Vector3(1.2f, 0.9f, 1.2f));
                Seconds(1f);
                Assert.Equal(45f, guard.eulerAngles.y, 0);
                LookAt(host, guard.position + Vector3.up);
                foreach (string line in new[] { "Клуб откроется позже.", "Без шума, ребята.", "Проходи, не задерживайся.", "Клуб откроется позже." })
                {
                    Press(Key.E);
                    Assert.Equal(line, bubble.text);
                    Assert.True(bubble.gameObject.activeSelf);
                }
                Assert.Equal(4, heard.Count(k => k == TolobSoundKind.Murmur));
                Seconds(3.6f);
                Assert.False(bubble.gameObject.activeSelf);
                Assert.Empty(Errors);
            }
            finally { TolobSounds.Played -= listen; }
        }

        [Fact]
        public void WhileThePriorasRadioPlaysTheTolobsByTheCarParkRideIn_AGuestTakesASeatFromOne_AndSilenceSendsThemOut()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            Vehicle car = Car;
            var riders = UnityEngine.Object.FindAnyObjectByType<PrioraTolobs>();
            DriveWithMusic(host);
            Assert.True(Until(() => riders.RidingCount == 3, 15f));
            Seconds(0.2f);
            Assert.All(riders.Tolobs, t => Assert.Contains(riders.RidePoints, p => (t.position - p.position).magnitude < 0.05f));
            Assert.Equal(3 * 75f, car.ExtraLoad);

            // The guest gets in beside the driver: a Tolob sitting there steps out for the free point left.
            Arrive(guest, car.transform.TransformPoint(new Vector3(2.3f, 0.9f, 0f)));
            using (RpcCaller.SpeakFor(connection)) car.Interact(new InteractionContext(guest.gameObject, car.transform.position));
            Assert.Equal(guest.OwnerId, car.OccupantOf(1));
            Assert.True(Until(() => riders.RidingCount == 3 && riders.Tolobs.All(t => (t.position - riders.RidePoints[0].position).magnitude > 0.5f), 5f));
            Seconds(0.2f);
            Assert.All(riders.Tolobs, t => Assert.Contains(riders.RidePoints.Skip(1), p => (t.position - p.position).magnitude < 0.05f));

            // The music stops: they all get out beside the car and walk back.
            Press(Key.R);
            Assert.Equal(0, riders.RidingCount);
            Assert.Equal(0f, car.ExtraLoad);
            Seconds(6f);
            Assert.All(riders.Tolobs, t => Assert.True(Flat(t.position - riders.transform.position) < 3f));
            Assert.Empty(Errors);
        }

        [Fact]
        public void AParkedCarPlayingMusicInTheYardSetsTheCrowdDancingRoundItUntilItFallsSilent()
        {
            NetworkPlayer host = HostWithPlayer();
            TolobCrowd crowd = Crowd;
            Vehicle car = Car;
            PlaceAt(host, Centroid(crowd) + new Vector3(0f, 0.9f, -8f));
            car.GetComponent<VehicleMechanic>().RequestCar();
            Frames(2);
            Assert.InRange(Flat(car.transform.position - host.transform.position), 7f, 33f);
            DriveWithMusic(host);
            Assert.True(Until(() => crowd.DanceCarForTests == car, 2f));
            var dancers = Enumerable.Range(0, crowd.Tolobs.Count).Where(crowd.IsDancingForTests).ToList();
            Assert.NotEmpty(dancers);
            Seconds(10f);
            Assert.All(dancers, i => Assert.InRange(Flat(crowd.Tolobs[i].position - car.transform.position), 3f, 7f));

            Press(Key.R);
            Assert.True(Until(() => crowd.DanceCarForTests == null, 2f));
            Assert.DoesNotContain(Enumerable.Range(0, crowd.Tolobs.Count), crowd.IsDancingForTests);
            Assert.Empty(Errors);
        }
    }
}
