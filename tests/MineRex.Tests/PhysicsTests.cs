/*
 * Drives the hosted local player with simulated keyboard and mouse input and measures where the
 * physics step carries his body. Both tests start from HostWithPlayer, turn the view with Turn,
 * hold keys for counted frames and compare positions, distances and heights. The bounds come from
 * the movement config or from fixed numbers.
 */
using MineRex.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>Bodies the engine stand-in's physics step moves, in the hosted world, driven by the player's keys and mouse.</summary>
    public class PhysicsJobTests : AvatarTest
    {
        [Fact]
        public void HoldingWCarriesThePlayerAboutFourAndAHalfMetresASecond_SprintingFarther_AndAJumpLandsBack()
        {
            NetworkPlayer player = HostWithPlayer();
            var movement = Part<PlayerMovement>(player);
            // Turning 180 degrees from spawn makes W walk toward −Z, which the angle check
            // expects; the half second lets the turn apply and the body settle.
            Turn(180f);
            Seconds(0.5f);

            Vector3 start = player.transform.position;
            Keyboard.current.SetKey(Key.W, true);
            Seconds(1f);
            Vector3 walked = player.transform.position - start;
            // One second of W must cover 4 to 4.5 m, heading within one degree of −Z.
            Assert.InRange(walked.magnitude, 4f, 4.5f);
            Assert.True(Vector3.Angle(-Vector3.forward, walked) < 1f);

            start = player.transform.position;
            Keyboard.current.SetKey(Key.LeftShift, true);
            Seconds(1f);
            // The sprint second starts from walking speed, so the upper bound is SprintSpeed, the
            // distance of a whole second at top speed.
            Assert.InRange(Vector3.Distance(start, player.transform.position), 6.5f, movement.Config.SprintSpeed);

            Keyboard.current.SetKey(Key.W, false);
            Keyboard.current.SetKey(Key.LeftShift, false);
            Seconds(0.5f);
            float ground = player.transform.position.y, top = ground;
            Press(Key.Space);
            // 90 frames, a second and a half, track the highest point and leave time to land. The
            // peak must reach at least 90% of JumpHeight and never exceed it, and the body must
            // come back to its starting height.
            for (int i = 0; i < 90; i++)
            {
                Frames(1);
                top = Mathf.Max(top, player.transform.position.y);
            }
            Assert.InRange(top - ground, 0.9f * movement.Config.JumpHeight, movement.Config.JumpHeight);
            Assert.True(movement.IsGrounded);
            Assert.Equal(ground, player.transform.position.y, 2);
        }

        [Fact]
        public void APlayerWhoRunsOffTheWorldsEdgeFallsAndIsBroughtBack()
        {
            NetworkPlayer player = HostWithPlayer();
            Turn(-90f);
            Keyboard.current.SetKey(Key.W, true);
            Keyboard.current.SetKey(Key.LeftShift, true);
            // Up to 1800 frames, 30 seconds, of sprinting toward −X. The loop stops early once the
            // body drops below y = −1, off the edge.
            for (int i = 0; i < 1800 && player.transform.position.y > -1f; i++) Frames(1);
            Keyboard.current.SetKey(Key.W, false);
            Keyboard.current.SetKey(Key.LeftShift, false);
            Assert.True(player.transform.position.x < -160f);

            // Within three seconds the world-bounds check logs the player leaving and puts him
            // back on solid ground between x −160 and −150.
            Seconds(3f);
            Assert.Contains(Log, l => l.StartsWith("[WorldBounds] Игрок #0 вылетел за границы"));
            Assert.True(Part<PlayerMovement>(player).IsGrounded);
            Assert.InRange(player.transform.position.x, -160f, -150f);
        }
    }
}
