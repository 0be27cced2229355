/*
 * Plays the excavation, football and log activity sites through a hosted session, and checks their
 * static rule helpers with fixed numbers. SiteTest adds movement helpers to NaadymTest: StepUpTo
 * and Outward place the host and turn him toward a target, and Run moves a guest a little each
 * frame. SiteJobTests plays whole rounds, with the host on simulated keyboard and mouse and guests
 * acting through As(connection, ...). SiteServerRuleTests sends requests the server must refuse
 * and checks that its state does not change. SiteRuleTests calls the pure rule classes directly
 * and needs no session.
 */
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
            // The target's own height is ignored and the host stands at ground height 0.95. The
            // offset is side times distance, so it is in metres only when side is a unit vector:
            // point (2, 3, 0) with side (0, 0, -1) and 1.6 puts him at (2, 0.95, -1.6).
            PlaceAt(host, new Vector3(point.x, 0.95f, point.z) + side * distance);
            // He is turned only after he has been moved, so the gaze starts from his new spot and
            // the interactor picks its target from there.
            LookAt(host, point);
        }

        /// <summary>The side of the mound a cell looks out to.</summary>
        protected static Vector3 Outward(Transform cell) => new(0f, 0f, Mathf.Sign(cell.localPosition.z));

        /// <summary>A guest runs to a point (6 m/s unless told), his client's position updates arriving frame by frame.</summary>
        protected static void Run(NetworkPlayer guest, Vector3 to, float speed = 6f)
        {
            // The loop ends because the last step moves exactly the remaining distance, and
            // Unity's Vector3 inequality compares with a small tolerance.
            while (guest.transform.position != to)
            {
                Vector3 step = to - guest.transform.position;
                // Each frame covers speed/60 metres, so 6 m/s moves 0.1 m a frame and a 1.6 m run
                // takes 16 frames. A shorter remainder is taken whole, so the guest never
                // overshoots.
                guest.transform.position += step.magnitude > speed / 60f ? step.normalized * (speed / 60f) : step;
                // One frame per step lets each position update reach the server before the next
                // one, as a real client's would.
                Frames(1);
            }
        }
    }

    /// <summary>
    /// Full rounds of each site, in which the server's rules are met only through player actions.
    /// </summary>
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
            // Each round buries exactly FindsPerRound finds, and no two share a cell.
            Assert.Equal(config.FindsPerRound, burials.Length);
            Assert.Equal(burials.Length, burials.Select(b => b.Cell).Distinct().Count());
            // One frame lets the HUD pick up the synced counters before its text is read.
            Frames(1);
            Assert.StartsWith($"Раскрыто: 0/{burials.Length}, в музее: 0, разбито: 0", hud.Text);

            // The shovel thrown at a cell takes a layer a throw, and this time breaks the find.
            var dug = burials[0];
            // The flag makes the break certain, so the feed text and the Broken count below are
            // known in advance.
            site.ForceShovelBreakForTests = true;
            GameObject shovel = Find("Shovel");
            Transform cell = site.Cells[dug.Cell].transform;
            StepUpTo(host, shovel.transform.position, new Vector3(0f, 0f, -1f), 1.2f);
            // One throw per layer of the first burial. Each accepted hit adds a whole layer of
            // strokes: with 4 strokes per layer, the counts after the throws are 4, 8 and so on.
            for (int layer = 0; layer < dug.Layer; layer++)
            {
                // E picks the shovel up from where it lies, so the host goes back to it after
                // every throw.
                Press(Key.E);
                Assert.Same(shovel.GetComponent<GrabbableProp>(), Part<PropGrabber>(host).Held);
                // From far enough off for the shovel to leave his hands clear of the mound, at the cell's face.
                StepUpTo(host, cell.position + Outward(cell) * 0.7f, Outward(cell), 1.8f);
                Click(Mouse.current.leftButton);
                // The half second lets the thrown shovel land and clears the shovel cooldown
                // before the next throw.
                Seconds(0.5f);
                Assert.Equal((layer + 1) * config.BrushStrokesPerLayer, site.StrokesOf(dug.Cell));
                StepUpTo(host, shovel.transform.position, Outward(cell), 1.2f);
            }
            // The burial was dug out by shovel and broken, not lost, so it still counts as
            // revealed below.
            Assert.Equal(1, site.Broken);
            Assert.Contains("Найдено, но разбито: глиняный черепок", hud.FeedText);

            // The host brushes a cell with E from beside the mound until its find's layer is off.
            var first = burials[1];
            cell = site.Cells[first.Cell].transform;
            // Each stroke is one E press, Layer times BrushStrokesPerLayer in all: layer 3 at 4
            // strokes a layer takes 12 presses.
            for (int stroke = 0; stroke < first.Layer * config.BrushStrokesPerLayer; stroke++)
            {
                // He steps up again before every stroke and aims at the cell's top face, half its
                // current height up and 0.5 m out. The cell gets lower as layers come off (see the
                // height check below), so a fixed aim would lose it.
                StepUpTo(host, cell.position + Vector3.up * (cell.localScale.y * 0.5f) + Outward(cell) * 0.5f, Outward(cell), 1.1f);
                // The prompt check shows the interactor has the cell in view before E is pressed.
                // Otherwise a missed press would only show up later, in the stroke count.
                Assert.Equal("расчистить кистью", Part<Interactor>(host).Current.Prompt);
                Press(Key.E);
            }
            Assert.Equal(first.Layer * config.BrushStrokesPerLayer, site.StrokesOf(first.Cell));
            // Two revealed: the broken find and this one.
            Assert.Equal(2, site.Revealed);
            // The cell's visible height follows the strokes taken, to 4 decimals.
            Assert.Equal(site.CellHeight(first.Cell), cell.localScale.y, 4);
            Assert.Contains("Найдено: глиняный черепок", hud.FeedText);

            // The guest brushes out the rest from beside each cell.
            foreach (var burial in burials.Skip(2))
            {
                cell = site.Cells[burial.Cell].transform;
                // Brush requests are checked against the guest's position on the server, so he
                // first runs to 1.6 m out from the cell's face.
                Run(guest, new Vector3(cell.position.x, 0.95f, cell.position.z) + Outward(cell) * 1.6f);
                for (int stroke = 0; stroke < burial.Layer * config.BrushStrokesPerLayer; stroke++)
                    As(connection, () => site.RequestBrush(burial.Cell));
            }
            Run(guest, site.transform.position + new Vector3(0f, 0.95f, -6f));
            Assert.Equal(burials.Length, site.Revealed);

            // The host carries each whole find to the museum table and lets it go there.
            Transform museum = site.Museum.transform;
            // Only finds lifted above the ground and not broken are carried. Exactly one find is
            // missing from the whole list: the one the shovel broke.
            var whole = site.Finds.Where(f => f.transform.position.y > 0f && !f.IsBrokenNetworked).ToArray();
            Assert.Equal(burials.Length - 1, whole.Length);
            for (int i = 0; i < whole.Length; i++)
            {
                NetworkedPhysicsProp find = whole[i];
                // He comes to each find from the side of the site it lies on, judged by the sign
                // of its z offset from the site.
                StepUpTo(host, find.transform.position, new Vector3(0f, 0f, Mathf.Sign(find.transform.position.z - site.transform.position.z)));
                Press(Key.E);
                Assert.Same(find.GetComponent<GrabbableProp>(), Part<PropGrabber>(host).Held);
                // Drop spots are spaced 0.7 m along x and centred on the fifth: i = 0 is at -1.4 m
                // and i = 4 at +1.4 m, 0.6 m below the museum and 0.4 m forward.
                Vector3 spot = museum.position + new Vector3(0.7f * (i - 2), -0.6f, 0.4f);
                StepUpTo(host, spot, new Vector3(0f, 0f, -1f), 1.5f);
                // A second E lets the held find go.
                Press(Key.E);
                // The drop reaches the server a fixed step later, from where he still stands.
                Frames(3);
            }
            // Once the last whole find is in the museum the round ends by itself, with the reason
            // Finished.
            Frames(2);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(ActivityStopReason.Finished, runner.LastStopReason);
            Assert.Equal(whole.Length, site.InMuseum);
            // Every participant gets 10 points per find in the museum: four finds give each player
            // 40.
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
            FootballConfig config = football.Config;
            Transform pitch = football.transform.Find("Pitch");
            Rigidbody ball = football.Ball;
            Vector3 centre = pitch.TransformPoint(new Vector3(0f, 0.47f, 0f));
            // Teams go by arrival order: host, blue and red are 0, 1 and 0, so the host and red
            // play together, and team 0 is the one ScoreRed counts.
            Assert.Equal(new[] { 0, 1, 0 }, runner.Participants.Select(football.TeamOf));
            Frames(1);
            Assert.Equal("красные 0 : 0 синие", hud.ScoreText);
            // Both guests are moved well off the centre line, so neither of them stands between
            // the host and the ball or the goal.
            Run(blue, pitch.TransformPoint(new Vector3(4f, 0.95f, 9f)));
            Run(red, pitch.TransformPoint(new Vector3(-4f, 0.95f, -9f)));

            // The host runs at the ball towards the far goal and drives it on ahead of him over the
            // pitch's +x line: red's goal, although that end lies at world -x.
            LookAt(host, pitch.TransformPoint(new Vector3(11f, 1.6f, 0f)));
            // Holding W walks the host into the ball. Walking into it is the dribble, and no kick
            // is pressed.
            Keyboard.current.SetKey(Key.W, true);
            // This waits up to 120 frames for the ball to start moving.
            for (int i = 0; i < 120 && ball.linearVelocity.sqrMagnitude < 0.01f; i++) Frames(1);
            // Within 10 degrees of pitch.right, the pitch's own +x, whatever the world axes are.
            Assert.True(Vector3.Angle(pitch.right, ball.linearVelocity) < 10f);
            for (int i = 0; i < 600 && football.ScoreRed == 0; i++) Frames(1);
            Keyboard.current.SetKey(Key.W, false);
            Assert.Equal((1, 0), (football.ScoreRed, football.ScoreBlue));
            // After a goal the ball is put back on the centre spot exactly.
            Assert.Equal(centre, ball.position);
            Assert.Equal($"ГОЛ! За красные забил {host.PlayerName}", hud.GoalBannerText);
            Assert.Equal($"Гол! Забил {host.PlayerName} (красные), счёт 1:0", Chat.History.Last().Describe());
            // One more frame lets the HUD show the new score.
            Frames(1);
            Assert.Equal("красные 1 : 0 синие", hud.ScoreText);

            // From the centre spot he passes to his red teammate: the ball rolls to him, not along the aim.
            Seconds(config.KickoffPause);
            Run(red, pitch.TransformPoint(new Vector3(8f, 0.95f, -5f)));
            // 1.2 m behind the ball on the centre line, aiming at the far goal, with red ahead and
            // to one side.
            PlaceAt(host, pitch.TransformPoint(new Vector3(-1.2f, 0.95f, 0f)));
            LookAt(host, pitch.TransformPoint(new Vector3(11f, 1.6f, 0f)));
            // The right button passes. Below, the ball ends up within 1.2 m of red's flat
            // position, not on the line of the aim.
            Click(Mouse.current.rightButton);
            Seconds(1.5f);
            Vector3 off = red.transform.position - ball.position;
            Assert.InRange(new Vector2(off.x, off.z).magnitude, 0f, 1.2f);
            Run(red, pitch.TransformPoint(new Vector3(8f, 0.95f, -8f)), 1f);

            // The host kicks from behind the ball at the goal with a full charge; the HUD shows the charge as he holds it.
            Vector3 goal = pitch.TransformPoint(new Vector3(11f, 0.35f, 0f));
            // 1.2 m behind the ball on the line from the goal through the ball, and 0.6 m up, so a
            // straight kick heads for the goal.
            PlaceAt(host, ball.position - (goal - ball.position).normalized * 1.2f + Vector3.up * 0.6f);
            LookAt(host, goal + Vector3.up * 1.25f);
            Mouse.current.leftButton.SetPressed(true);
            // At 0.4 s the charge is part way and already shown. The second 0.4 s takes it to
            // full.
            Seconds(0.4f);
            Assert.True(hud.IsChargeShown);
            Seconds(0.4f);
            Mouse.current.leftButton.SetPressed(false);
            Frames(1);
            // After 0.8 s held, the launch speed is within half a metre per second of
            // MaxKickSpeed.
            Assert.InRange(ball.linearVelocity.magnitude, config.MaxKickSpeed - 0.5f, config.MaxKickSpeed);
            for (int i = 0; i < 180 && football.ScoreRed == 1; i++) Frames(1);
            Assert.Equal(2, football.ScoreRed);

            // A ball kicked out over the side line comes back to the centre spot.
            Seconds(config.KickoffPause);
            PlaceAt(host, pitch.TransformPoint(new Vector3(0f, 0.95f, -1.2f)));
            // Aiming at pitch z 14 sends the ball over the side line, not into a goal.
            LookAt(host, pitch.TransformPoint(new Vector3(0f, 1.6f, 14f)));
            Click(Mouse.current.leftButton);
            // A ball out of play is returned to the centre spot with no score.
            for (int i = 0; i < 300 && ball.position != centre; i++) Frames(1);
            Assert.Equal(centre, ball.position);
            Assert.Equal(2, football.ScoreRed);

            // The third goal wins the match for red.
            Seconds(config.KickCooldown);
            PlaceAt(host, pitch.TransformPoint(new Vector3(-1.2f, 0.95f, 0f)));
            LookAt(host, pitch.TransformPoint(new Vector3(11f, 1.6f, 0f)));
            Mouse.current.leftButton.SetPressed(true);
            Seconds(0.8f);
            Mouse.current.leftButton.SetPressed(false);
            // The third red goal ends the match. The loop stops once the runner leaves Running.
            for (int i = 0; i < 180 && runner.State == ActivityState.Running; i++) Frames(1);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(ActivityStopReason.Finished, runner.LastStopReason);
            // The host (client 0) and red (client 2) share red's three goals as their score, while
            // blue (client 1) has none.
            Assert.Equal(new[] { (0, 3f), (2, 3f), (1, 0f) }, runner.Ranking.Select(e => (e.ClientId, e.Score)));
            Assert.Empty(Errors);
        }

        [Fact]
        public void TheLogSpinsFromItsSeedKnocksPlayersDownTheFallenJudgeThePlatformShrinksAndTheLastStandingWins()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            // The third guest is needed only for its connection, so that someone is still on the
            // platform at the end.
            Guest(out NetworkConnection third, "Третий");
            var log = Station("Log").GetComponent<LogActivity>();

            // Before the game the host's button cycles the difficulty; the guest's request is refused.
            Transform button = Find("LogDifficulty").transform;
            // Just below the button and 1.2 m in front of it, near enough for the interactor to
            // offer it.
            PlaceAt(host, button.position + new Vector3(0f, -0.1f, -1.2f));
            LookAt(host, button.position);
            Assert.Equal("сложность: 1 (сменить)", Part<Interactor>(host).Current.Prompt);
            Press(Key.E);
            // Only the host may cycle the difficulty. The guest's request is refused, so one press
            // is the only change.
            As(connection, log.RequestCycleDifficulty);
            Frames(1);
            // One press from the start gives difficulty 1, which uses two axes. The other log test
            // shows that three presses come back round to 0.
            Assert.Equal((1, 2), (log.Difficulty, log.AxisCount));
            // Only the marker under the rotor for the current difficulty is active.
            Assert.Equal(new[] { false, true, false }, Enumerable.Range(0, 3).Select(d => log.transform.Find("PlatformTop/Rotor/Difficulty" + d).gameObject.activeSelf));

            ActivityRunner runner = Play("Log", connection, third);
            // Once the game runs the difficulty is locked.
            Assert.False(log.CanChangeDifficulty);
            LogConfig config = log.Config;
            Transform rotor = log.transform.Find("PlatformTop/Rotor");
            // Spin time is read from the network ticks since the synced start tick, the same clock
            // every peer has.
            float SpinTime() => (float)log.TimeManager.TicksToTime(log.TimeManager.Tick - log._spinStartTick.Value);
            var reversals = new System.Collections.Generic.List<float>();
            // Reversal times come only from the synced seed and the gap range. Working them out
            // here, for up to 600 s, gives the schedule the server should follow.
            LogMath.ReversalTimes(log._seed.Value, config.ReverseMinGap, config.ReverseMaxGap, 600f, reversals);

            // The log sweeps over the host where he stands and knocks him off the platform: he is out
            // with the seconds he stood.
            var ragdoll = Part<RagdollController>(host);
            // The host stands still and waits, up to 600 frames, for the log to knock him down.
            for (int i = 0; i < 600 && !ragdoll.IsDown; i++) Frames(1);
            Assert.True(ragdoll.IsDown);
            for (int i = 0; i < 300 && !runner.IsEliminated(0); i++) Frames(1);
            Assert.True(runner.IsEliminated(0));
            // The spin time at his elimination is kept. His final score must match it.
            float fell = SpinTime();
            Assert.True(host.transform.position.y < log.transform.position.y + 2f);

            // The rotor turns by the angle every peer works out from the seed, and turns back at its first reversal.
            bool warned = false;
            // The loop watches the countdown to the first reversal and breaks on the frame the
            // direction turns from the synced starting one. It also stops if the countdown runs
            // out or reads 100 or more.
            while (log.TimeToReversal > 0f && log.TimeToReversal < 100f)
            {
                warned |= log.WarningText == "Разворот!";
                Frames(1);
                if (log.CurrentDirection != log._direction.Value) break;
            }
            Assert.True(warned);
            Assert.Equal(-log._direction.Value, log.CurrentDirection);
            float t = SpinTime();
            // The turn comes no earlier than the seed schedule, and at most 0.1 s later.
            Assert.InRange(t - reversals[0], 0f, 0.1f);
            var events = new System.Collections.Generic.List<LogEvent>();
            // Only the seed's reversals are merged, with no judge orders or surges yet, because
            // none have been given.
            LogMath.MergeEvents(reversals, null, null, events);
            // The expected angle is the rest angle plus the signed distance turned under speed,
            // acceleration, cap and events. It is the same formula every peer runs.
            float angle = config.RestAngle + log._direction.Value * LogMath.AngleWithEvents(t, config.StartSpeed, config.Acceleration, config.MaxSpeed, events, config.SurgeFactor, config.MaxSpeedMultiplier);
            Assert.Equal(angle, log.CurrentAngle, 3);
            // The rotor is turned at the fixed step, at most a step behind.
            Assert.True(Vector3.Angle(Quaternion.Euler(0f, angle, 0f) * Vector3.right, rotor.rotation * Vector3.right) < 3f);

            // Off the platform, the host judges: Q orders a reversal. Out, he watches on his feet on the ground.
            Assert.InRange(host.transform.position.y, 0.8f, 1f);
            float judged = SpinTime();
            Press(Key.Q);
            // His order is scheduled JudgeLead after the moment he pressed Q, with up to 0.2 s
            // allowed for frame and tick delay.
            Assert.InRange(Assert.Single(log._judgeReversals) - judged - config.JudgeLead, -0.001f, 0.2f);
            Seconds(config.JudgeLead + 0.1f);
            // Past the lead, the direction is the opposite of what the seed schedule alone gives
            // at this time.
            Assert.Equal(-log._direction.Value * LogMath.DirectionAtEvents(SpinTime(), events), log.CurrentDirection);

            // After its delay the platform narrows.
            Seconds(config.ShrinkDelay + 5f - SpinTime());
            Transform platform = log.transform.Find("Platform");
            // Scale x is 12 at the full radius of 6, so it follows 2 × radius: a radius of 5 gives
            // 10.
            Assert.Equal(12f * log.CurrentPlatformRadius / 6f, platform.localScale.x, 1);
            Assert.True(log.CurrentPlatformRadius < 6f);

            // The guest steps off too; the one left on the platform wins on time.
            Run(guest, log.transform.position + new Vector3(8f, 0.9f, 0f));
            Frames(1);
            Assert.Equal(ActivityState.Results, runner.State);
            // The ranking runs from last standing to first out: third, then guest, then host.
            Assert.Equal(new[] { third.ClientId, connection.ClientId, 0 }, runner.Ranking.Select(e => e.ClientId));
            Assert.Equal(fell, runner.Ranking[2].Score, 1);
            // When the round is over the host is back on his feet and no longer spectating.
            Assert.False(ragdoll.IsDown || host.IsSpectating);
            Assert.InRange(host.transform.position.y, 0.8f, 1f);
            Assert.Empty(Errors);
        }
    }
}

namespace MineRex.Tests
{
    /// <summary>
    /// Requests the server must refuse, checked by state that stays unchanged.
    /// </summary>
    public class SiteServerRuleTests : SiteTest
    {
        [Fact]
        public void TheExcavationTakesNoBrushFromOutsidersFromAfarOrOnADugOutCellNorAnOutsidersSlowFarOrHastyShovel()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            NetworkPlayer outsider = Guest(out NetworkConnection outside, "Зевака");
            var site = Station("Excavation").GetComponent<ExcavationActivity>();
            Transform cell = site.Cells[0].transform;
            // Standing point 1.6 m out from cell 0's face, at ground height.
            Vector3 beside = new Vector3(cell.position.x, 0.95f, cell.position.z) + Outward(cell) * 1.6f;
            // Before the game nobody digs.
            StepUpTo(host, cell.position, Outward(cell));
            Assert.False(Part<Interactor>(host).CurrentAvailable);
            // The host's direct request before the game adds no stroke either.
            site.RequestBrush(0);
            Assert.Equal(0, site.StrokesOf(0));

            ActivityRunner runner = Play("Excavation", connection);
            // The outsider stands near enough but is not a participant, so his brush is refused.
            Run(outsider, beside + Vector3.right * 0.5f);
            As(outside, () => site.RequestBrush(0));
            // The guest is a participant but 3 m further back, so his request is refused as too
            // far.
            Run(guest, beside + new Vector3(0f, 0f, -3f));
            As(connection, () => site.RequestBrush(0));
            Assert.Equal(0, site.StrokesOf(0));
            StepUpTo(host, cell.position, Outward(cell));
            // The loop sends MaxStrokes + 1 requests. Strokes stop at MaxStrokes, and the cell
            // then takes no brush.
            for (int stroke = 0; stroke <= site.Config.MaxStrokes; stroke++) site.RequestBrush(0);
            Assert.Equal(site.Config.MaxStrokes, site.StrokesOf(0));
            Assert.False(site.CanBrush(0));

            // Held, the shovel touches nothing of itself; it digs only on a hard hit near the cell, once in its cooldown.
            Collider shovel = Find("Shovel").GetComponent<Collider>();
            Collider target = site.Cells[1].GetComponent<Collider>();
            StepUpTo(host, shovel.transform.position, new Vector3(0f, 0f, -1f), 1.2f);
            Press(Key.E);
            // This hit comes while the host still stands at the shovel, away from the cell, so it
            // digs nothing.
            Physics.Collide(shovel, target, Vector3.forward * 10f);
            Assert.Equal(0, site.StrokesOf(1));
            StepUpTo(host, target.transform.position, Outward(target.transform));
            // The outsider's shovel request is refused, so it adds no strokes.
            As(outside, () => site.RequestShovel(1, shovel.GetComponent<FishNet.Object.NetworkObject>()));
            // Half a metre per second under ShovelMinSpeed is too soft to dig.
            Physics.Collide(shovel, target, Vector3.forward * (site.Config.ShovelMinSpeed - 0.5f));
            Assert.Equal(0, site.StrokesOf(1));
            Physics.Collide(shovel, target, Vector3.forward * 10f);
            // Two hard hits in a row give one layer of strokes, since the second falls in the
            // cooldown.
            Physics.Collide(shovel, target, Vector3.forward * 10f);
            Assert.Equal(site.Config.BrushStrokesPerLayer, site.StrokesOf(1));
            // After half a second the cooldown is over and the next hard hit digs another layer.
            Seconds(0.5f);
            Physics.Collide(shovel, target, Vector3.forward * 10f);
            Assert.Equal(2 * site.Config.BrushStrokesPerLayer, site.StrokesOf(1));
        }

        [Fact]
        public void FootballTakesNoKickInTheKickoffPauseFromAfarAgainInItsCooldownOrFromOutsiders_AndALonePassGoesAlongTheAim()
        {
            NetworkPlayer host = HostWithPlayer();
            Guest(out NetworkConnection connection);
            NetworkPlayer outsider = Guest(out NetworkConnection outside, "Зевака");
            ActivityRunner runner = Play("Football", connection);
            var football = runner.GetComponent<FootballActivity>();
            Transform pitch = football.transform.Find("Pitch");
            Rigidbody ball = football.Ball;
            FootballConfig config = football.Config;
            Vector3 spot = pitch.TransformPoint(new Vector3(-1.5f, 0.9f, 0f));
            PlaceAt(host, spot);
            // Right after the start the kickoff pause is on, so this kick is refused.
            football.RequestKick(pitch.right, 1f);
            Assert.Equal(Vector3.zero, ball.linearVelocity);

            Seconds(1f);
            // 5 m back from the ball is too far to kick.
            PlaceAt(host, pitch.TransformPoint(new Vector3(-5f, 0.9f, 0f)));
            football.RequestKick(pitch.right, 1f);
            Run(outsider, spot + pitch.forward);
            // The outsider is close to the ball but not a participant.
            As(outside, () => football.RequestKick(pitch.right, 1f));
            Assert.Equal(Vector3.zero, ball.linearVelocity);

            PlaceAt(host, spot);
            // A charge of 2 gives MaxKickSpeed, no more.
            football.RequestKick(pitch.right, 2f);
            Assert.Equal(config.MaxKickSpeed, ball.linearVelocity.magnitude, 3);
            // Putting the ball back on the spot leaves it at rest, so the next checks start from
            // zero speed.
            football.ServerPutBall(pitch.TransformPoint(new Vector3(0f, 0.35f, 0f)));
            // Both the kick and the pass fall in the cooldown of the kick just taken.
            football.RequestKick(pitch.right, 1f);
            football.RequestPass(pitch.right);
            Assert.Equal(Vector3.zero, ball.linearVelocity);

            // With no teammate in the cone the pass goes along the aim as far as the fallback.
            Seconds(config.KickCooldown + 0.1f);
            // The only other participant, the guest, is on team 1, so the host has no teammate and
            // the pass follows the aim.
            football.RequestPass(pitch.right);
            Assert.True(Vector3.Angle(pitch.right, ball.linearVelocity - Vector3.up * ball.linearVelocity.y) < 0.1f);
            // Flat speed is PassFallbackDistance times PassSpeedPerMeter: a fallback of 10 m at
            // 1.2 per metre would give 12 m/s.
            Assert.Equal(config.PassFallbackDistance * config.PassSpeedPerMeter, new Vector2(ball.linearVelocity.x, ball.linearVelocity.z).magnitude, 3);

            // A ball in the goal during the pause after a goal counts only once the pause is over.
            Vector3 goal = pitch.TransformPoint(new Vector3(config.PitchHalfLength + 0.5f, 0.35f, 0f));
            football.ServerPutBall(goal);
            Frames(1);
            // A second ball in the goal during the pause after the first goal is not scored then.
            football.ServerPutBall(goal);
            Frames(1);
            Assert.Equal(1, football.ScoreRed);
            Seconds(config.KickoffPause);
            // Once the pause is over, the ball still lying in the goal counts.
            Assert.Equal(2, football.ScoreRed);
        }

        [Fact]
        public void TheLogHearsOnlyFallenJudgesEachInTurnAndLetsTheDifficultyGoRoundOnlyBetweenGames()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer first = Guest(out NetworkConnection firstConnection, "Первый");
            Guest(out NetworkConnection second, "Второй");
            Guest(out NetworkConnection third, "Третий");
            var log = Station("Log").GetComponent<LogActivity>();
            Transform button = Find("LogDifficulty").transform;
            PlaceAt(host, button.position + new Vector3(0f, -0.1f, -1.2f));
            // Three presses cycle the difficulty all the way round, back to 0.
            for (int press = 0; press < 3; press++)
            {
                LookAt(host, button.position);
                Press(Key.E);
            }
            Assert.Equal(0, log.Difficulty);

            ActivityRunner runner = Play("Log", firstConnection, second, third);
            LookAt(host, button.position);
            Assert.False(Part<Interactor>(host).CurrentAvailable);
            // The first guest is still in play, and only fallen players may judge, so his order is
            // dropped.
            As(firstConnection, () => log.RequestJudge(LogEventKind.Reverse));
            Assert.Empty(log._judgeReversals);

            // The log knocks the host off and the first guest steps off; the host's order holds the
            // guest's back, then his own.
            for (int i = 0; i < 900 && !runner.IsEliminated(0); i++) Frames(1);
            Run(first, log.transform.position + new Vector3(8f, 0.9f, 0f));
            Assert.True(runner.IsEliminated(0) && runner.IsEliminated(firstConnection.ClientId));
            // The host's surge is taken, and the global cooldown it starts refuses the guest's
            // reversal.
            log.RequestJudge(LogEventKind.Surge);
            As(firstConnection, () => log.RequestJudge(LogEventKind.Reverse));
            Assert.Single(log._judgeSurges);
            Assert.Empty(log._judgeReversals);
            // Past the global cooldown, the guest's reversal is taken. The host's second surge is
            // refused, because his own JudgeCooldown still runs.
            Seconds(log.Config.JudgeGlobalCooldown + 0.1f);
            log.RequestJudge(LogEventKind.Surge);
            As(firstConnection, () => log.RequestJudge(LogEventKind.Reverse));
            Assert.Single(log._judgeSurges);
            Assert.Single(log._judgeReversals);
            // This brings the time since the host's first surge to JudgeCooldown + 0.1 s, so his
            // next surge is taken.
            Seconds(log.Config.JudgeCooldown - log.Config.JudgeGlobalCooldown);
            log.RequestJudge(LogEventKind.Surge);
            Assert.Equal(2, log._judgeSurges.Count);

            // The host calls the game off, and the ghosts' feed with it.
            runner.RequestCancelByHost();
            Frames(1);
            Assert.Equal(ActivityState.Idle, runner.State);
        }
    }

    /// <summary>
    /// Pure rule and math helpers, called without a session.
    /// </summary>
    public class SiteRuleTests
    {
        [Fact]
        public void BurialsFollowTheSeedOnePerCellAndTheShovelSnapsToTheNextLayerUpToTheBottom()
        {
            var burials = ExcavationRules.Bury(7, 8, 6, 3);
            // The same arguments give the same burials.
            Assert.Equal(burials.Select(b => (b.Cell, b.Layer)), ExcavationRules.Bury(7, 8, 6, 3).Select(b => (b.Cell, b.Layer)));
            Assert.Equal(6, burials.Select(b => b.Cell).Distinct().Count());
            Assert.All(burials, b => Assert.InRange(b.Layer, 1, 3));
            // Asking for 10 finds in 4 cells gives one find in each of cells 0 to 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, ExcavationRules.Bury(1, 4, 10, 2).Select(b => b.Cell).OrderBy(c => c));

            // With 4 strokes a layer, layer 2 needs 8 strokes: 7 is not enough and 8 is.
            Assert.False(ExcavationRules.IsLayerCleared(7, 2, 4));
            Assert.True(ExcavationRules.IsLayerCleared(8, 2, 4));
            // A shovel hit moves the stroke count up to the next multiple of 4, and no further
            // than 12: 0→4, 4→8, 5→8, 11→12.
            Assert.Equal(new[] { 4, 8, 8, 12 }, new[] { 0, 4, 5, 11 }.Select(s => ExcavationRules.AfterShovel(s, 4, 12)));
        }

        [Fact]
        public void TeamsAlternateAGoalNeedsTheWholeBallOverTheLineBetweenThePostsAndUnderTheBarAndKicksAndDribblesKeepTheirLimits()
        {
            Assert.Equal(new[] { 0, 1, 0, 1 }, Enumerable.Range(0, 4).Select(FootballMath.TeamOf));
            // With a ball radius of 0.35 and the line at 11: at 11.3 the ball's back edge is at
            // 10.95, short of the line. At 11.4 it is at 11.05, past it, which scores for red. The
            // mirror position at -11.4 scores for team 1.
            Assert.Equal(FootballMath.NoGoal, FootballMath.GoalScoredBy(new Vector3(11.3f, 0.35f, 0f), 0.35f, 11f, 1.95f, 2.2f));
            Assert.Equal(FootballMath.TeamRed, FootballMath.GoalScoredBy(new Vector3(11.4f, 0.35f, 0f), 0.35f, 11f, 1.95f, 2.2f));
            Assert.Equal(1, FootballMath.GoalScoredBy(new Vector3(-11.4f, 0.35f, 0f), 0.35f, 11f, 1.95f, 2.2f));
            // At z = 2, the ball's edge at 2.35 lies outside the post at 1.95. At a height of 2.6
            // the ball is above the 2.2 bar.
            Assert.Equal(FootballMath.NoGoal, FootballMath.GoalScoredBy(new Vector3(11.4f, 0.35f, 2f), 0.35f, 11f, 1.95f, 2.2f));
            Assert.Equal(FootballMath.NoGoal, FootballMath.GoalScoredBy(new Vector3(11.4f, 2.6f, 0f), 0.35f, 11f, 1.95f, 2.2f));

            // An aim with no horizontal part gives no kick.
            Assert.Equal(Vector3.zero, FootballMath.KickVelocity(Vector3.up, 1f, 6f, 16f, 0.2f));
            Assert.Equal(45f, Vector3.Angle(Vector3.right, FootballMath.KickVelocity(Vector3.right, 0.5f, 6f, 16f, 1f)), 2);
            // A charge of 0.5 between 6 and 16 gives 6 + 0.5 × 10 = 11.
            Assert.Equal(11f, FootballMath.KickVelocity(Vector3.right, 0.5f, 6f, 16f, 1f).magnitude, 3);
            Assert.Equal(Vector3.zero, FootballMath.DribbleVelocity(Vector3.right, Vector3.zero, 1.2f, 1.15f));
            // A ball already moving faster than the player, 5 against 4, is not pushed.
            Assert.Equal(Vector3.zero, FootballMath.DribbleVelocity(Vector3.right * 4f, Vector3.right * 5f, 1.2f, 1.15f));
            // A player at 4 with a slower ball sets it to 4 × 1.15 = 4.6.
            Assert.Equal(4.6f, FootballMath.DribbleVelocity(Vector3.right * 4f, Vector3.right * 2f, 1.2f, 1.15f).x, 3);
        }

        [Fact]
        public void ALogRoundEndsByItsNumbersAndTheLogsPathSpeedAndPlatformKeepTheirRules()
        {
            var lone = new LogRound();
            lone.Start(new[] { 5 });
            Assert.False(lone.IsOver);
            // The first elimination of a player is taken; eliminating him again returns false.
            Assert.True(lone.Eliminate(5));
            Assert.False(lone.Eliminate(5));
            Assert.True(lone.IsOver);
            var pair = new LogRound();
            pair.Start(new[] { 1, 2 });
            pair.Eliminate(2);
            // With two players, one out ends the round.
            Assert.True(pair.IsOver);

            var times = new System.Collections.Generic.List<float>();
            LogMath.ReversalTimes(3, 6f, 12f, 60f, times);
            var again = new System.Collections.Generic.List<float>();
            LogMath.ReversalTimes(3, 6f, 12f, 60f, again);
            Assert.Equal(times, again);
            // Each gap, the first one counted from 0, lies between 6 and 12 s. The last reversal
            // comes no later than the 60 s asked for.
            Assert.All(times.Zip(times.Prepend(0f), (t, before) => t - before), gap => Assert.InRange(gap, 6f, 12f));
            Assert.True(times[^1] <= 60f);

            // A surge speeds the log up from its moment, capped at the highest multiplier; a reversal turns it back.
            var surges = new System.Collections.Generic.List<LogEvent>();
            LogMath.MergeEvents(null, null, new[] { 1f, 2f, 3f }, surges);
            // At speed 10, 0 to 1 s gives 10. The surge at 1 makes it 12, the one at 2 makes it
            // 14.4, and the one at 3 would make 17.28 but is capped at 1.5 × 10 = 15 for the last
            // 2 s: 66.4 in all.
            Assert.Equal(10f + 12f + 14.4f + 1.5f * 10f * 2f, LogMath.AngleWithEvents(5f, 10f, 0f, 10f, surges, 1.2f, 1.5f), 3);
            var turn = new System.Collections.Generic.List<LogEvent>();
            LogMath.MergeEvents(new[] { 2f }, null, null, turn);
            // 20 forward until the reversal at 2 s, then 10 back, leaves 10, and the direction
            // ends at -1.
            Assert.Equal(10f, LogMath.AngleWithEvents(3f, 10f, 0f, 10f, turn, 1.2f, 1.5f), 3);
            Assert.Equal(-1, LogMath.DirectionAtEvents(3f, turn));

            // Until the delay of 20 the radius is 6. At 30, ten seconds at 0.1 take off 1, giving
            // 5. At 100 the shrink would reach -2, but the radius stops at 2.5.
            Assert.Equal(6f, LogMath.PlatformRadius(19f, 6f, 20f, 0.1f, 2.5f));
            Assert.Equal(5f, LogMath.PlatformRadius(30f, 6f, 20f, 0.1f, 2.5f), 3);
            Assert.Equal(2.5f, LogMath.PlatformRadius(100f, 6f, 20f, 0.1f, 2.5f));

            // A low beam is jumped, a high one ducked; either end of the log hits.
            Assert.False(LogMath.BeamTouchesBody(false, 0.7f, 2.5f, 0.6f, 1.2f, 1.7f));
            Assert.False(LogMath.BeamTouchesBody(true, 0f, 1.1f, 0.6f, 1.2f, 1.7f));
            Assert.True(LogMath.BeamTouchesBody(true, 0f, 1.8f, 0.6f, 1.2f, 1.7f));
            // A sweep from 0 to 10 hits at 185, since the log's far end passes 180 to 190. It does
            // not hit at 90.
            Assert.True(LogMath.SweepHits(0f, 10f, 185f, 3f));
            Assert.False(LogMath.SweepHits(0f, 10f, 90f, 3f));
            // With the extra arguments 1 and 2, a target at 95 is hit, 90 degrees round from the
            // first sweep.
            Assert.True(LogMath.SweepAxisHits(0f, 10f, 95f, 3f, 1, 2));

            // Only the first argument changes between the first two cases, and the result moves
            // from Reverse to Surge. The third argument then changes and gives Shrink. A fifth
            // argument of 23.5 in place of 20.5 gives no warning.
            Assert.Equal(LogWarningRules.Warning.Reverse, LogWarningRules.Current(1f, 1.2f, 0.5f, 1.3f, 20.5f, 0.1f, 20f, 3f));
            Assert.Equal(LogWarningRules.Warning.Surge, LogWarningRules.Current(5f, 1.2f, 0.5f, 1.3f, 20.5f, 0.1f, 20f, 3f));
            Assert.Equal(LogWarningRules.Warning.Shrink, LogWarningRules.Current(5f, 1.2f, 5f, 1.3f, 20.5f, 0.1f, 20f, 3f));
            Assert.Equal(LogWarningRules.Warning.None, LogWarningRules.Current(5f, 1.2f, 5f, 1.3f, 23.5f, 0.1f, 20f, 3f));
        }
    }
}
