using System;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using FishNet.Object.Delegating;
using MineRex.Activities;
using MineRex.Activities.Rayon;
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
    }
}
