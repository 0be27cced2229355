using System.Linq;
using FishNet.Connection;
using MineRex.Activities;
using MineRex.Activities.Excavation;
using MineRex.Activities.Football;
using MineRex.Activities.Log;
using MineRex.Interaction;
using MineRex.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The activity sites in the hosted world (the excavation, the football pitch and the log),
    /// stations as the Naadym ones are, played by the host and simulated players.
    /// </summary>
    public abstract class SiteTest : NaadymTest
    {
        /// <summary>The host steps up beside a point from the -z side (above anything there, to stand on it) and looks at it.</summary>
        protected static void StepUpTo(NetworkPlayer host, Vector3 point)
        {
            PlaceAt(host, new Vector3(point.x, 1.7f, point.z - 1.2f));
            LookAt(host, point);
        }

        /// <summary>A guest runs to a point at 6 m/s, his client's position updates arriving frame by frame.</summary>
        protected static void Run(NetworkPlayer guest, Vector3 to)
        {
            while (guest.transform.position != to)
            {
                Vector3 step = to - guest.transform.position;
                guest.transform.position += step.magnitude > 0.1f ? step.normalized * 0.1f : step;
                Frames(1);
            }
        }
    }

    public class SiteJobTests : SiteTest
    {
        [Fact]
        public void DiggersBrushAndShovelTheBuriedFindsOutCarryThemToTheMuseumAndScoreForThem()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            ActivityRunner runner = Play("Excavation", connection);
            var site = runner.GetComponent<ExcavationActivity>();
            var hud = Object.FindAnyObjectByType<ExcavationHud>();
            ExcavationConfig config = site.Config;
            var burials = site.Burials.ToArray();
            Assert.Equal(config.FindsPerRound, burials.Length);
            Assert.Equal(burials.Length, burials.Select(b => b.Cell).Distinct().Count());
            Frames(1);
            Assert.StartsWith($"Раскрыто: 0/{burials.Length}, в музее: 0, разбито: 0", hud.Text);

            // The host brushes an edge cell with E until its find's layer is off.
            var first = burials.First(b => b.Cell != 4);
            Transform cell = site.Cells[first.Cell].transform;
            Vector3 outward = cell.localPosition.x != 0f ? new Vector3(Mathf.Sign(cell.localPosition.x), 0f, 0f) : new Vector3(0f, 0f, Mathf.Sign(cell.localPosition.z));
            PlaceAt(host, cell.position + outward * 1.6f + Vector3.up * 0.9f);
            for (int stroke = 0; stroke < first.Layer * config.BrushStrokesPerLayer; stroke++)
            {
                LookAt(host, cell.position + Vector3.up * (cell.localScale.y * 0.5f) + outward * 0.5f);
                Assert.Equal("расчистить кистью", Part<Interactor>(host).Current.Prompt);
                Press(Key.E);
            }
            Assert.Equal(first.Layer * config.BrushStrokesPerLayer, site.StrokesOf(first.Cell));
            Assert.Equal(1, site.Revealed);
            Assert.Equal(site.CellHeight(first.Cell), cell.localScale.y, 4);
            Assert.Contains("Найдено: глиняный черепок", hud.FeedText);

            // The shovel thrown at a cell takes a layer a throw, and this time breaks the find.
            var dug = burials.Where(b => b.Cell != first.Cell).First();
            site.ForceShovelBreakForTests = true;
            GameObject shovel = Find("Shovel");
            cell = site.Cells[dug.Cell].transform;
            for (int layer = 0; layer < dug.Layer; layer++)
            {
                StepUpTo(host, shovel.transform.position);
                Press(Key.E);
                StepUpTo(host, cell.position);
                Click(Mouse.current.leftButton);
                Physics.Collide(shovel.GetComponent<Collider>(), cell.GetComponent<Collider>(), shovel.GetComponent<Rigidbody>().linearVelocity);
                Seconds(0.5f);
            }
            Assert.Equal(dug.Layer * config.BrushStrokesPerLayer, site.StrokesOf(dug.Cell));
            Frames(2);
            Assert.Equal(1, site.Broken);
            Assert.Contains("Найдено, но разбито: глиняный черепок", hud.FeedText);

            // The guest brushes out the rest from beside each cell.
            foreach (var burial in burials.Where(b => b.Cell != first.Cell && b.Cell != dug.Cell))
            {
                Walk(guest, site.Cells[burial.Cell].transform.position + new Vector3(0f, 1.7f, -1.2f));
                for (int stroke = 0; stroke < burial.Layer * config.BrushStrokesPerLayer; stroke++)
                    As(connection, () => site.RequestBrush(burial.Cell));
            }
            Frames(1);
            Assert.Equal(burials.Length, site.Revealed);

            // The host carries each whole find to the museum table and lets it go there.
            Transform museum = site.Museum.transform;
            var whole = site.Finds.Where(f => f.transform.position.y > 0f && !f.IsBrokenNetworked).ToArray();
            Assert.Equal(burials.Length - 1, whole.Length);
            for (int i = 0; i < whole.Length; i++)
            {
                StepUpTo(host, whole[i].transform.position);
                Press(Key.E);
                Assert.Same(whole[i].GetComponent<GrabbableProp>(), Part<PropGrabber>(host).Held);
                Vector3 spot = museum.position + new Vector3(0.7f * (i - 2), 0f, 0f);
                PlaceAt(host, spot + new Vector3(0f, -0.5f, -1.1f));
                LookAt(host, spot + new Vector3(0f, -0.6f, 0.4f));
                Press(Key.E);
            }
            Frames(2);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(ActivityStopReason.Finished, runner.LastStopReason);
            Assert.Equal(whole.Length, site.InMuseum);
            Assert.All(runner.Ranking, e => Assert.Equal(whole.Length * 10f, e.Score));
            Assert.Empty(Errors);
        }

        [Fact]
        public void TeamsTakeTurnsByArrivalDribbleKickAndPassAndTheFirstToThreeGoalsWinsOnThePitchsOwnAxes()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer blue = Guest(out NetworkConnection blueConnection, "Синий");
            NetworkPlayer red = Guest(out NetworkConnection redConnection, "Красный");
            ActivityRunner runner = Play("Football", blueConnection, redConnection);
            var football = runner.GetComponent<FootballActivity>();
            var hud = Object.FindAnyObjectByType<FootballHud>();
            Transform pitch = football.transform.Find("Pitch");
            Rigidbody ball = football.Ball;
            Assert.Equal(new[] { 0, 1, 0 }, runner.Participants.Select(football.TeamOf));
            Frames(1);
            Assert.Equal("красные 0 : 0 синие", hud.ScoreText);
            Seconds(1.1f);

            // The blue player runs at the ball and pushes it on ahead of him.
            Vector3 run = -pitch.right;
            blue.transform.position = ball.position - run * 3f + Vector3.up * 0.55f;
            Run(blue, ball.position - run * 0.5f + Vector3.up * 0.55f);
            Assert.Equal(0f, Vector3.Distance(run * (6f * football.Config.DribbleFactor), ball.linearVelocity), 3);

            // The host passes to his red teammate: the ball goes to him, not along the aim.
            Vector3 spot = pitch.TransformPoint(new Vector3(-1.5f, 0.9f, 0f));
            football.ServerPutBall(pitch.TransformPoint(new Vector3(0f, 0.35f, 0f)));
            PlaceAt(host, spot);
            Run(red, pitch.TransformPoint(new Vector3(8f, 0.9f, -5f)));
            LookAt(host, pitch.TransformPoint(new Vector3(10f, 0.9f, 0f)));
            Click(Mouse.current.rightButton);
            Vector3 toRed = red.transform.position - ball.position;
            toRed.y = 0f;
            Assert.True(Vector3.Angle(toRed, ball.linearVelocity) < 2f);
            Assert.Equal(toRed.magnitude * football.Config.PassSpeedPerMeter, new Vector2(ball.linearVelocity.x, ball.linearVelocity.z).magnitude, 2);

            // The host kicks at the far goal with a half-charged shot; the HUD shows the charge.
            Seconds(football.Config.KickCooldown);
            Mouse.current.leftButton.SetPressed(true);
            Seconds(0.4f);
            Assert.True(hud.IsChargeShown);
            Mouse.current.leftButton.SetPressed(false);
            Frames(1);
            Vector3 aim = pitch.right;
            Assert.Equal(Mathf.Lerp(football.Config.MinKickSpeed, football.Config.MaxKickSpeed, 0.5f), ball.linearVelocity.magnitude, 0);
            Assert.True(Vector3.Angle(aim, new Vector3(ball.linearVelocity.x, 0f, ball.linearVelocity.z)) < 1f);

            // The ball over the pitch's +x line is red's goal, although that end lies at world -x.
            football.ServerPutBall(pitch.TransformPoint(new Vector3(football.Config.PitchHalfLength + 0.5f, 0.35f, 0f)));
            Frames(1);
            Assert.Equal((1, 0), (football.ScoreRed, football.ScoreBlue));
            Assert.Equal(pitch.TransformPoint(new Vector3(0f, 0.47f, 0f)), ball.position);
            Assert.Equal($"ГОЛ! За красные забил {host.PlayerName}", hud.GoalBannerText);
            Assert.Equal($"Гол! Забил {host.PlayerName} (красные), счёт 1:0", Chat.History.Last().Describe());

            // A ball out over the side line comes back to the centre spot.
            Seconds(football.Config.KickoffPause);
            football.ServerPutBall(pitch.TransformPoint(new Vector3(0f, 0.35f, 15f)));
            Frames(1);
            Assert.Equal(pitch.TransformPoint(new Vector3(0f, 0.47f, 0f)), ball.position);

            for (int goal = 0; goal < football.Config.GoalsToWin; goal++)
            {
                football.ServerPutBall(pitch.TransformPoint(new Vector3(-football.Config.PitchHalfLength - 0.5f, 0.35f, 0f)));
                Seconds(football.Config.KickoffPause + 0.1f);
            }
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(ActivityStopReason.Finished, runner.LastStopReason);
            Assert.Equal(new[] { (1, 3f), (0, 1f), (2, 1f) }, runner.Ranking.Select(e => (e.ClientId, e.Score)));
            Assert.Empty(Errors);
        }
    }
}
