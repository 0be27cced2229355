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
        /// <summary>The host steps up to a point from the given side, to stand on the ground that far from it, and looks at it.</summary>
        protected static void StepUpTo(NetworkPlayer host, Vector3 point, Vector3 side, float distance = 1.6f)
        {
            PlaceAt(host, new Vector3(point.x, 0.95f, point.z) + side * distance);
            LookAt(host, point);
        }

        /// <summary>The side of the mound a cell looks out to.</summary>
        protected static Vector3 Outward(Transform cell) => new(0f, 0f, Mathf.Sign(cell.localPosition.z));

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

            // The host brushes a cell with E from beside the mound until its find's layer is off.
            var first = burials[0];
            Transform cell = site.Cells[first.Cell].transform;
            for (int stroke = 0; stroke < first.Layer * config.BrushStrokesPerLayer; stroke++)
            {
                StepUpTo(host, cell.position + Vector3.up * (cell.localScale.y * 0.5f) + Outward(cell) * 0.5f, Outward(cell), 1.1f);
                Assert.Equal("расчистить кистью", Part<Interactor>(host).Current.Prompt);
                Press(Key.E);
            }
            Assert.Equal(first.Layer * config.BrushStrokesPerLayer, site.StrokesOf(first.Cell));
            Assert.Equal(1, site.Revealed);
            Assert.Equal(site.CellHeight(first.Cell), cell.localScale.y, 4);
            Assert.Contains("Найдено: глиняный черепок", hud.FeedText);

            // The shovel thrown at a cell takes a layer a throw, and this time breaks the find.
            var dug = burials[1];
            site.ForceShovelBreakForTests = true;
            GameObject shovel = Find("Shovel");
            cell = site.Cells[dug.Cell].transform;
            for (int layer = 0; layer < dug.Layer; layer++)
            {
                StepUpTo(host, shovel.transform.position, Outward(cell), 1.2f);
                Press(Key.E);
                StepUpTo(host, cell.position, Outward(cell));
                Click(Mouse.current.leftButton);
                Physics.Collide(shovel.GetComponent<Collider>(), cell.GetComponent<Collider>(), shovel.GetComponent<Rigidbody>().linearVelocity);
                Seconds(0.5f);
            }
            Assert.Equal(dug.Layer * config.BrushStrokesPerLayer, site.StrokesOf(dug.Cell));
            Frames(2);
            Assert.Equal(1, site.Broken);
            Assert.Contains("Найдено, но разбито: глиняный черепок", hud.FeedText);
            // The pieces lie about for a while and are cleared away.
            Seconds(6f);

            // The guest brushes out the rest from beside each cell.
            foreach (var burial in burials.Skip(2))
            {
                cell = site.Cells[burial.Cell].transform;
                Run(guest, new Vector3(cell.position.x, 0.95f, cell.position.z) + Outward(cell) * 1.6f);
                for (int stroke = 0; stroke < burial.Layer * config.BrushStrokesPerLayer; stroke++)
                    As(connection, () => site.RequestBrush(burial.Cell));
            }
            Run(guest, site.transform.position + new Vector3(0f, 0.95f, -6f));
            Assert.Equal(burials.Length, site.Revealed);

            // The host carries each whole find to the museum table and lets it go there.
            Transform museum = site.Museum.transform;
            var whole = site.Finds.Where(f => f.transform.position.y > 0f && !f.IsBrokenNetworked).ToArray();
            Assert.Equal(burials.Length - 1, whole.Length);
            for (int i = 0; i < whole.Length; i++)
            {
                NetworkedPhysicsProp find = whole[i];
                StepUpTo(host, find.transform.position, new Vector3(0f, 0f, Mathf.Sign(find.transform.position.z - site.transform.position.z)));
                Press(Key.E);
                Assert.Same(find.GetComponent<GrabbableProp>(), Part<PropGrabber>(host).Held);
                Vector3 spot = museum.position + new Vector3(0.7f * (i - 2), -0.6f, 0.4f);
                StepUpTo(host, spot, new Vector3(0f, 0f, -1f), 1.5f);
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

        [Fact]
        public void TheLogSpinsFromItsSeedKnocksPlayersDownTheFallenJudgeThePlatformShrinksAndTheLastStandingWins()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            Guest(out NetworkConnection third, "Третий");
            var log = Station("Log").GetComponent<LogActivity>();

            // Before the game the host's button cycles the difficulty; the guest's request is refused.
            Transform button = Find("LogDifficulty").transform;
            PlaceAt(host, button.position + new Vector3(0f, -0.1f, -1.2f));
            LookAt(host, button.position);
            Assert.Equal("сложность: 1 (сменить)", Part<Interactor>(host).Current.Prompt);
            Press(Key.E);
            As(connection, log.RequestCycleDifficulty);
            Frames(1);
            Assert.Equal((1, 2), (log.Difficulty, log.AxisCount));
            Assert.Equal(new[] { false, true, false }, Enumerable.Range(0, 3).Select(d => log.transform.Find("PlatformTop/Rotor/Difficulty" + d).gameObject.activeSelf));

            ActivityRunner runner = Play("Log", connection, third);
            Assert.False(log.CanChangeDifficulty);
            LogConfig config = log.Config;
            Transform rotor = log.transform.Find("PlatformTop/Rotor");
            float SpinTime() => (float)log.TimeManager.TicksToTime(log.TimeManager.Tick - log._spinStartTick.Value);
            var reversals = new System.Collections.Generic.List<float>();
            LogMath.ReversalTimes(log._seed.Value, config.ReverseMinGap, config.ReverseMaxGap, 600f, reversals);

            // The log sweeps over the host where he stands and knocks him down.
            var ragdoll = Part<RagdollController>(host);
            for (int i = 0; i < 600 && !ragdoll.IsDown; i++) Frames(1);
            Assert.True(ragdoll.IsDown);

            // The rotor turns by the angle every peer works out from the seed, and turns back at its first reversal.
            bool warned = false;
            while (log.TimeToReversal > 0f && log.TimeToReversal < 100f)
            {
                warned |= log.WarningText == "Разворот!";
                Frames(1);
                if (log.CurrentDirection != log._direction.Value) break;
            }
            Assert.True(warned);
            Assert.Equal(-log._direction.Value, log.CurrentDirection);
            float t = SpinTime();
            Assert.InRange(t - reversals[0], 0f, 0.1f);
            var events = new System.Collections.Generic.List<LogEvent>();
            LogMath.MergeEvents(reversals, null, null, events);
            float angle = config.RestAngle + log._direction.Value * LogMath.AngleWithEvents(t, config.StartSpeed, config.Acceleration, config.MaxSpeed, events, config.SurgeFactor, config.MaxSpeedMultiplier);
            Assert.Equal(angle, log.CurrentAngle, 3);
            // The rotor is turned at the fixed step, at most a step behind.
            Assert.True(Vector3.Angle(Quaternion.Euler(0f, angle, 0f) * Vector3.right, rotor.rotation * Vector3.right) < 3f);

            // The host falls off the platform: he is out with the seconds he stood, and judges with Q.
            while (ragdoll.IsDown) Frames(1);
            float fell = SpinTime();
            PlaceAt(host, log.transform.position + new Vector3(-8f, 0.9f, 0f));
            Frames(1);
            Assert.True(runner.IsEliminated(0));
            float judged = SpinTime();
            Press(Key.Q);
            Assert.InRange(Assert.Single(log._judgeReversals) - judged - config.JudgeLead, -0.001f, 0.2f);
            Seconds(config.JudgeLead + 0.1f);
            Assert.Equal(-log._direction.Value * LogMath.DirectionAtEvents(SpinTime(), events), log.CurrentDirection);

            // After its delay the platform narrows.
            Seconds(config.ShrinkDelay + 5f - SpinTime());
            Transform platform = log.transform.Find("Platform");
            Assert.Equal(12f * log.CurrentPlatformRadius / 6f, platform.localScale.x, 1);
            Assert.True(log.CurrentPlatformRadius < 6f);

            // The guest steps off too; the one left on the platform wins on time.
            Run(guest, log.transform.position + new Vector3(8f, 0.9f, 0f));
            Frames(1);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(new[] { third.ClientId, connection.ClientId, 0 }, runner.Ranking.Select(e => e.ClientId));
            Assert.Equal(fell, runner.Ranking[2].Score, 1);
            Assert.Empty(Errors);
        }
    }
}
