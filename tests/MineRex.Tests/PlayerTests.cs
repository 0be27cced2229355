/*
 * Exercises the player avatar in a hosted world: spawning, identity claims, teleports and saved
 * profiles, movement, camera, key rebinding, combat, ragdoll falls, emotes, vehicle seats, voice,
 * name tags and sounds. Separate classes test the pure rule types behind these. AvatarTest extends
 * NetworkTest. It hosts into the world and finds the local avatar by client id 0, and adds guests
 * as simulated clients that it speaks for through RpcCaller and a reflection-based Rpc helper.
 * Input is held for one frame and released the next, and waits are counted in frames at 60 per
 * second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using FishNet.Object.Delegating;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.Player;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// The player's world as the program hosts it: booted through the host, a session hosted from
    /// the menu, the world loaded for everyone and the local player spawned by the world's own
    /// spawner. Other players are simulated clients of the server that the test speaks for.
    /// </summary>
    public abstract class AvatarTest : NetworkTest
    {
        /// <summary>Hosts from the menu and loads the world for everyone; the local player spawns there.</summary>
        protected static NetworkPlayer EnterWorld()
        {
            // Tests that must change something between boot and hosting, such as a stored profile
            // or the voice service, call this directly after BootToMenu.
            Assert.True(Network.StartHost());
            Frames(2);
            Assert.True(Network.LoadGlobalScene(SceneNames.WorldNew));
            // Three frames let the world's spawner create the local player before it is looked up
            // by client id 0, the host's own client.
            Frames(3);
            Assert.True(NetworkPlayer.TryFind(0, out NetworkPlayer player));
            return player;
        }

        protected NetworkPlayer HostWithPlayer()
        {
            BootToMenu();
            return EnterWorld();
        }

        /// <summary>Another player joins (a simulated client) and its game sends its name and id.</summary>
        protected static NetworkPlayer Guest(out NetworkConnection guest, string name = "Гость")
        {
            // One frame lets the guest's avatar spawn on the server before it is looked up by the
            // guest's id.
            guest = Manager.ServerManager.AddSimulatedClient();
            Frames(1);
            Assert.True(NetworkPlayer.TryFind(guest.ClientId, out NetworkPlayer player));
            // The id is built from the client id, so each guest claims a distinct, well-formed
            // guid id; a repeated id would be refused as bound to another connection.
            using (RpcCaller.SpeakFor(guest)) Rpc(player, "ServerSetName", name, "guid:guest" + guest.ClientId);
            Frames(1);
            return player;
        }

        /// <summary>Sends one of a behaviour's RPCs as its client would; trailing defaults and the caller are left to the RPC.</summary>
        protected static void Rpc(object behaviour, string method, params object[] args)
        {
            // Finds the method by name at any visibility. An overloaded name makes GetMethod throw
            // AmbiguousMatchException, and an unknown one returns null, which fails on the next
            // line.
            MethodInfo rpc = behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            ParameterInfo[] parameters = rpc.GetParameters();
            // Builds the full argument array by position: the given arguments first, then each
            // remaining parameter's default value, or null where it has none. Two arguments for a
            // method whose third parameter is optional yield those two followed by that default.
            object[] all = parameters.Select((p, i) => i < args.Length ? args[i] : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
            rpc.Invoke(behaviour, all);
        }

        protected static GameObject Find(string name) => GameObject.Find(name);

        protected static T Part<T>(Component owner) => owner.GetComponent<T>();

        /// <summary>Turns the player's view to a point (as the mouse would) and lets the frame see it.</summary>
        protected static void LookAt(NetworkPlayer player, Vector3 point)
        {
            // Angles are measured from the eyes, not the body origin, so the aim passes through
            // the point the camera sees.
            Vector3 eyes = player.transform.Find("Eyes").position;
            Vector3 to = point - eyes;
            // Atan2(x, z) makes +Z yaw 0 and +X yaw 90. Pitch is negated because a positive X
            // rotation looks down, so a point one metre ahead and one metre above the eyes gives
            // yaw 0 and pitch −45.
            float yaw = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Atan2(to.y, new Vector2(to.x, to.z).magnitude) * Mathf.Rad2Deg;
            player.GetComponent<PlayerCamera>().SetLook(yaw, pitch);
            // Two frames let the camera take the new look before the caller's checks run.
            Frames(2);
        }

        protected static void Press(Key key)
        {
            // Held for one frame and released for the next, so the game sees exactly one press
            // followed by one release.
            Keyboard.current.SetKey(key, true);
            Frames(1);
            Keyboard.current.SetKey(key, false);
            Frames(1);
        }

        protected static void Click(ButtonControl button)
        {
            // The same one-frame press and release as Press, for a mouse button.
            button.SetPressed(true);
            Frames(1);
            button.SetPressed(false);
            Frames(1);
        }

        /// <summary>
        /// Rounds up to whole frames at 60 per second: 1.5 s is 90 frames, and any leftover
        /// fraction of a frame adds one more.
        /// </summary>
        protected static void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds * 60f));

        /// <summary>Puts a player down at a point through the server, as a teleport does, and lets him arrive.</summary>
        protected static void PlaceAt(NetworkPlayer player, Vector3 position)
        {
            // ServerTeleport queues a TargetTeleport for the owner; Arrive runs it as the owner's
            // game would, and two frames let the pose settle before checks.
            player.ServerTeleport(position, Quaternion.identity);
            Arrive(player.Owner);
            Frames(2);
        }
    }

    public class PlayerJobTests : AvatarTest
    {
        [Fact]
        public void ThePlayerSpawnsAtTheFirstPointWithItsNameAndAGuestAtTheNextWithAUniqueOne()
        {
            NetworkPlayer host = HostWithPlayer();
            // The host's avatar is the local one and carries the local object name, the saved
            // player name, enabled movement and the main camera.
            Assert.True(host.IsLocal);
            Assert.Equal(NetworkPlayer.LocalName, host.name);
            // Spawned at the point, he settles on his ride spring.
            Assert.InRange(Vector3.Distance(Find("PlayerSpawnPoint 0").transform.position, host.transform.position), 0f, 0.01f);
            Assert.Equal(PlayerNameStore.Load(), host.PlayerName);
            Assert.True(Part<PlayerMovement>(host).enabled);
            Assert.Same(host.GetComponentInChildren<Camera>(), Camera.main);

            // The guest asks for the host's exact name, so the server makes it unique with a
            // suffix, checked below.
            NetworkPlayer guest = Guest(out _, host.PlayerName);

            Assert.False(guest.IsLocal);
            Assert.Equal(NetworkPlayer.RemoteName, guest.name);
            // A remote copy is kinematic and has movement off, so its pose comes from the network
            // rather than local physics.
            Assert.True(guest.GetComponent<Rigidbody>().isKinematic);
            Assert.False(Part<PlayerMovement>(guest).enabled);
            // The guest lands exactly on the second spawn point, while the host settles within a
            // centimetre of the first.
            Assert.Equal(Find("PlayerSpawnPoint 1").transform.position, guest.transform.position);
            Assert.Equal(host.PlayerName + " 2", guest.PlayerName);
            // The roster lists both players in join order with their final names.
            Assert.Equal(new[] { host.PlayerName, guest.PlayerName }, ServiceLocator.Get<PlayerSession>().Players.Select(p => p.Name));
            Assert.NotNull(guest.GetComponent<PlayerNameTag>());
            Assert.Empty(Errors);
        }

        [Fact]
        public void AClaimedIdentityIsCheckedBeforeTheProfileIsRestored()
        {
            NetworkPlayer host = HostWithPlayer();
            // A bare guest, with no name sent yet, so the calls below are its first claims.
            NetworkConnection guest = Manager.ServerManager.AddSimulatedClient();
            Frames(1);
            NetworkPlayer.TryFind(guest.ClientId, out NetworkPlayer player);

            // A malformed id is rejected as Invalid and logged with the rejected text.
            using (RpcCaller.SpeakFor(guest)) Rpc(player, "ServerSetName", "Гость", "not an id!");
            // The host's own identity is already bound to the host connection, so this claim is
            // rejected as BoundToOtherConnection. In both cases the name is still applied.
            using (RpcCaller.SpeakFor(guest)) Rpc(player, "ServerSetName", "Гость", PlayerIdentity.Current);

            Assert.Contains(Log, l => l.Contains("недопустимый id «not an id!» (Invalid)"));
            Assert.Contains(Log, l => l.Contains($"недопустимый id «{PlayerIdentity.Current}» (BoundToOtherConnection)"));
            Assert.Equal("Гость", player.PlayerName);
        }

        [Fact]
        public void AServerTeleportMovesThePlayerAndTurnsItsViewAndReturnToSpawnBringsItBackOnce()
        {
            NetworkPlayer player = HostWithPlayer();
            var camera = Part<PlayerCamera>(player);

            // The position changes within the call itself, with y at 0.95 instead of the 3
            // requested.
            player.ServerTeleport(new Vector3(5f, 3f, 5f), Quaternion.Euler(0f, 90f, 0f));
            Assert.Equal(new Vector3(5f, 0.95f, 5f), player.transform.position);
            Frames(2);
            // The view turn reaches the camera's yaw within the two frames.
            Assert.Equal(90f, camera.Yaw, 3);

            // Return to spawn is offered after a teleport. One request places the body at the
            // origin at once, and it is not offered again.
            Assert.True(player.CanReturnToSpawn);
            player.RequestReturnToSpawn();
            Assert.Equal(new Vector3(0f, 0.95f, 0f), player.transform.position);
            Frames(2);
            Assert.False(player.CanReturnToSpawn);
        }

        [Fact]
        public void APlayerWhoFallsBelowTheWorldIsPutBackWhereHeLastStoodFirmly()
        {
            NetworkPlayer player = HostWithPlayer();
            // Ten frames let the body settle so the recorded spot is one he stood on firmly.
            Frames(10);
            Vector3 stood = player.transform.position;

            // Dropped 120 metres below the world; within three frames he is back at the recorded x
            // and z and the fall is logged.
            player.transform.position = new Vector3(20f, -120f, 20f);
            Frames(3);

            Assert.Equal(stood.x, player.transform.position.x, 3);
            Assert.Equal(stood.z, player.transform.position.z, 3);
            Assert.Contains(Log, l => l.StartsWith("[Player] Провалился ниже мира"));
        }

        [Fact]
        public void AReturningPlayerIsPutBackOnHisSavedPlaceWithHisFalls()
        {
            BootToMenu();
            // A profile for this machine's identity in WorldNew, saved an hour earlier and written
            // before hosting so it applies when the avatar enters.
            PlayerProfileStore.Put(new PlayerProfile
            {
                Id = PlayerIdentity.Current, Name = "Игрок", Falls = 3, Scene = SceneNames.WorldNew,
                Position = new Vector3(4f, 0.95f, -6f), Yaw = 180f, SavedAtUtc = DateTime.UtcNow.AddHours(-1),
            });
            PlayerProfileStore.Reset();

            NetworkPlayer player = EnterWorld();
            Frames(2);

            // Put down there, he settles on his ride spring.
            Assert.Equal(new Vector2(4f, -6f), new Vector2(player.transform.position.x, player.transform.position.z));
            // x and z match exactly, while y may sink from the saved 0.95 down to 0.85 as the ride
            // spring settles.
            Assert.InRange(player.transform.position.y, 0.85f, 0.95f);
            Assert.Equal(180f, Part<PlayerCamera>(player).Yaw, 3);
            Assert.Equal(3, player.Falls);
        }

        [Fact]
        public void APlayerWhoLeavesFacingNinetyDegreesComesBackFacingThem()
        {
            HostWithPlayer();
            // Turns 90 degrees and waits half a second so that pose is current when the session
            // stops.
            Turn(90f);
            Seconds(0.5f);
            Network.Stop();
            Frames(3);
            PlayerProfileStore.Reset();

            Assert.True(Network.StartHost());
            Frames(2);
            Assert.True(Network.LoadGlobalScene(SceneNames.WorldNew));
            Frames(5);
            // The new session's avatar is reached through the connection's first object, and its
            // yaw comes back at 90 within a tenth of a degree.
            Assert.Equal(90f, Part<PlayerCamera>(Manager.ClientManager.Connection.FirstObject).Yaw, 1);
        }

        [Fact]
        public void ASpectatorIsAnUnseenGhostThatPassesThroughAndCannotActUntilHeIsBack()
        {
            NetworkPlayer player = HostWithPlayer();
            Renderer model = player.transform.Find("Model").GetComponent<Renderer>();

            // Spectating turns the collider into a trigger so others pass through, hides the model
            // and disables push, interaction and combat. Turning it off restores all of them.
            player.ServerSetSpectating(true);
            Assert.True(player.IsSpectating);
            Assert.True(player.GetComponent<CapsuleCollider>().isTrigger);
            Assert.False(model.enabled);
            Assert.False(Part<PlayerPush>(player).enabled || Part<PlayerInteraction>(player).enabled || Part<PlayerCombat>(player).enabled);

            player.ServerSetSpectating(false);
            Assert.False(player.GetComponent<CapsuleCollider>().isTrigger);
            Assert.True(model.enabled);
            Assert.True(Part<PlayerPush>(player).enabled && Part<PlayerInteraction>(player).enabled && Part<PlayerCombat>(player).enabled);
        }

        [Fact]
        public void KeysCanBeRebound_TheOverridesAreSavedInTheSettingsAndTheNewKeyActs()
        {
            NetworkPlayer player = HostWithPlayer();
            var input = Part<PlayerInputReader>(player);
            int jumps = 0;
            input.JumpPressed += () => jumps++;
            // Before rebinding, the Jump entry's current key reads as the localised name for
            // space.
            KeyRebinder.Entry jump = KeyRebinder.Entries(input.Actions).Single(e => e.ActionName == PlayerActionNames.Jump);
            Assert.Equal(Loc.T("key.name.space"), jump.Current);

            string overrides = null;
            // The rebinder listens for the next key, K here, and hands the resulting override JSON
            // to the callback.
            new KeyRebinder().Start(input.Actions, jump, json => overrides = json);
            Press(Key.K);
            Frames(10);
            SettingsService settings = SettingsService.GetOrCreate();
            // A clone is edited and passed to Apply, so Current is never changed in place. Apply
            // both rebinds the live actions and writes the settings file read at the end.
            GameSettings draft = settings.Current.Clone();
            draft.BindingOverrides = overrides;
            settings.Apply(draft);

            // After the rebind Space no longer jumps and K does, so the counter ends at 1.
            Press(Key.Space);
            Press(Key.K);
            Assert.Equal(1, jumps);
            Assert.Equal("K", KeyNames.Expand("{key:Jump}", input.Actions));
            Assert.Contains("<Keyboard>/k", File.ReadAllText(Path.Combine(DataPath, SettingsService.FileName)));
        }

        [Fact]
        public void ThePlayerWalksSprintsUntilOutOfBreathAndCrouches()
        {
            NetworkPlayer player = HostWithPlayer();
            var movement = Part<PlayerMovement>(player);
            // Five frames let the body settle onto the ground before moving.
            Frames(5);
            Assert.True(movement.IsGrounded);

            // Looks level toward −X −Z, so walking forward must carry velocity in that direction.
            LookAt(player, player.transform.Find("Eyes").position + new Vector3(-1f, 0f, -1f));
            Keyboard.current.SetKey(Key.W, true);
            Frames(20);
            Assert.Equal(movement.Config.WalkSpeed, movement.HorizontalSpeed, 2);
            Assert.True(Vector3.Dot(movement.Velocity, new Vector3(-1f, 0f, -1f)) > 0f);

            // An activity turns stamina on and shows its bar, as "Шаманы" does.
            movement.Stamina.Enabled = true;
            // The HUD is added and bound by hand, as an activity that uses stamina does.
            StaminaHud hud = player.gameObject.AddComponent<StaminaHud>();
            hud.Bind(movement);
            Keyboard.current.SetKey(Key.LeftShift, true);
            Frames(20);
            Assert.Equal(movement.Config.SprintSpeed, movement.HorizontalSpeed, 2);
            Assert.True(hud.IsShown);
            // Sprinting for StaminaSeconds drains stamina fully; once exhausted, sprint falls back
            // to walking speed even with Shift still held.
            Seconds(movement.Config.StaminaSeconds);
            Assert.True(movement.Stamina.Exhausted);
            Assert.Equal(movement.Config.WalkSpeed, movement.HorizontalSpeed, 2);

            Keyboard.current.SetKey(Key.LeftShift, false);
            // Thirty frames of Ctrl let the capsule reach crouch height, after which crouch speed
            // replaces walking speed.
            Keyboard.current.SetKey(Key.LeftCtrl, true);
            Frames(30);
            Assert.True(movement.IsCrouching);
            Assert.Equal(movement.Config.CrouchHeight, movement.CurrentHeight, 3);
            Assert.Equal(movement.Config.CrouchSpeed, movement.HorizontalSpeed, 2);
        }

        [Fact]
        public void AJumpLeavesTheGroundAndTheAnimatorFollowsTheMovement()
        {
            NetworkPlayer player = HostWithPlayer();
            var movement = Part<PlayerMovement>(player);
            Animator animator = player.GetComponentInChildren<Animator>();
            LookAt(player, player.transform.Find("Eyes").position + new Vector3(-1f, 0f, -1f));
            Keyboard.current.SetKey(Key.W, true);
            Frames(30);
            // The animator's speed parameter tracks the horizontal speed to one decimal.
            Assert.Equal(movement.HorizontalSpeed, animator.GetFloat(PlayerAnimatorParams.Speed), 1);
            Assert.True(animator.GetBool(PlayerAnimatorParams.IsGrounded));

            // Press spends two frames, so by the check the body has already risen for a few
            // physics steps.
            Press(Key.Space);
            Assert.False(movement.IsGrounded);
            // It takes off at the jump's speed, which gravity has slowed for a few steps since.
            float takeOff = MovementMath.JumpVelocity(movement.Config.JumpHeight, 9.81f);
            Assert.Equal(movement.Velocity.y, animator.GetFloat(PlayerAnimatorParams.VerticalSpeed), 2);
            // The band allows up to three physics steps of gravity below the take-off speed
            // JumpVelocity(JumpHeight, 9.81). For a 1.1 m jump that speed is 4.6456 m/s, as the
            // rule test below computes.
            Assert.InRange(movement.Velocity.y, takeOff - 3f * 9.81f * Time.fixedDeltaTime, takeOff);

            Keyboard.current.SetKey(Key.LeftCtrl, true);
            Frames(30);
            Assert.True(animator.GetBool(PlayerAnimatorParams.IsCrouching));
        }

        [Fact]
        public void ThePushShovesWhatIsInFrontStrongerOnTheRunWithACooldown()
        {
            NetworkPlayer player = HostWithPlayer();
            var push = Part<PlayerPush>(player);
            Rigidbody target = Find("Crate").GetComponent<Rigidbody>();
            var speeds = new List<float>();
            // Each push records the target's speed right after it, so the list shows how many
            // pushes landed and how hard they were.
            push.Pushed += () => speeds.Add(target.linearVelocity.magnitude);
            LookAt(player, target.position);

            // Two right clicks in a row: the second falls inside the cooldown, so only one push is
            // recorded. From rest, an impulse J gives a speed of J / mass, which is the expected
            // value.
            Click(Mouse.current.rightButton);
            Click(Mouse.current.rightButton);
            Assert.Equal(new[] { push.Config.Impulse / target.mass }, speeds.Select(v => MathF.Round(v, 3)));

            // The crate has flown out of reach; the vase is next.
            target = Find("Vase").GetComponent<Rigidbody>();
            // Waiting out the cooldown lets the next push through; with Shift held it uses
            // SprintImpulse instead of Impulse.
            Seconds(push.Config.Cooldown);
            LookAt(player, target.position);
            Keyboard.current.SetKey(Key.LeftShift, true);
            Click(Mouse.current.rightButton);
            Assert.Equal(2, speeds.Count);
            Assert.Equal(push.Config.SprintImpulse / target.mass, speeds[1], 3);
        }

        [Fact]
        public void AnotherPlayersPushIsCheckedByTheServerAndARunningOneKnocksDown()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            var sync = Part<PlayerNetworkSync>(guest);
            NetworkObject target = host.GetComponent<NetworkObject>();
            // The contact point lies 0.3 m from the host toward −Z, the side the guest pushes
            // from.
            Vector3 point = host.transform.position + new Vector3(0f, 0f, -1f) * 0.3f;
            // From 6 m away the push below leaves the host standing.
            PlaceAt(guest, host.transform.position + new Vector3(0f, 0f, -6f));

            // Sent as the guest's own sync component would send it, so the server's checks decide
            // the outcome.
            using (RpcCaller.SpeakFor(connection)) Rpc(sync, "ServerPush", target, Vector3.forward * 80f, point);
            Assert.False(Part<RagdollController>(host).IsDown);

            // At 1.2 m and with a far larger push, the server applies it and the host goes into
            // ragdoll.
            PlaceAt(guest, host.transform.position + new Vector3(0f, 0f, -1f) * 1.2f);
            using (RpcCaller.SpeakFor(connection)) Rpc(sync, "ServerPush", target, Vector3.forward * 500f, point);
            Assert.True(Part<RagdollController>(host).IsRagdolled);
        }

        [Fact]
        public void TCyclesTheEmotesInThirdPersonAndMovingEndsThem_GesturesMoveTheArm()
        {
            NetworkPlayer player = HostWithPlayer();
            var emotes = Part<PlayerEmotes>(player);
            var camera = Part<PlayerCamera>(player);
            Animator animator = player.GetComponentInChildren<Animator>();

            // The first T starts the dance and switches to third person; a second T moves on to
            // the sit emote.
            Press(Key.T);
            Assert.Equal(PlayerEmoteIds.Dance, emotes.CurrentEmote);
            Assert.True(animator.GetBool(PlayerEmoteIds.IsEmotingParam));
            Assert.True(camera.IsThirdPerson);
            Press(Key.T);
            Assert.Equal(PlayerEmoteIds.Sit, animator.GetInteger(PlayerEmoteIds.EmoteIndexParam));

            Frames(15);
            // Moving with W ends the emote and returns the camera to first person within two
            // frames.
            Keyboard.current.SetKey(Key.W, true);
            Frames(2);
            Assert.False(emotes.IsEmoting);
            Assert.False(camera.IsThirdPerson);

            var gestures = Part<PlayerGestures>(player);
            Transform arm = player.transform.Find("Model/upperarm_r");
            Quaternion rest = arm.rotation;
            // Points at a spot 3 m to the side and 2 m up. The right upper arm leaves its rest
            // rotation while the gesture runs, and 2.2 s later the gesture has ended.
            gestures.PlayGesture(GestureKinds.Point, player.transform.position + new Vector3(3f, 2f, 0f));
            Frames(30);
            Assert.True(gestures.IsGesturing);
            Assert.NotEqual(rest, arm.rotation);
            Seconds(2.2f);
            Assert.False(gestures.IsGesturing);
        }

        [Fact]
        public void InAVehicleSeatThePlayerRidesPinnedDrivesWithTheKeysAndSwitchesBetweenCabinAndChaseView()
        {
            NetworkPlayer player = HostWithPlayer();
            var seat = Part<PlayerSeat>(player);
            var camera = Part<PlayerCamera>(player);
            // A minimal vehicle: a kinematic 2 × 1.5 × 4 m box with a DriverSeat child that holds
            // a CameraAnchor, enough for the seat and camera calls below.
            var car = new GameObject("Car");
            car.AddComponent<Rigidbody>().isKinematic = true;
            car.AddComponent<BoxCollider>().size = new Vector3(2f, 1.5f, 4f);
            car.transform.position = new Vector3(6f, 0.75f, 0f);
            var driverSeat = new GameObject("DriverSeat").transform;
            driverSeat.SetParent(car.transform, false);
            new GameObject("CameraAnchor").transform.SetParent(driverSeat, false);
            int exits = 0;
            seat.ExitRequested += () => exits++;

            // As the vehicle seats its driver.
            seat.SitLocal(driverSeat);
            // Marks the seat as inside a vehicle and as its driver, then points the chase camera
            // at the car.
            seat.SetVehicleContext(true, true);
            seat.SetChaseCamera(car.transform);
            Frames(2);
            Assert.True(seat.IsSeated && seat.InVehicle && seat.IsVehicleDriver);
            // Seated, the body sits 0.3 m ahead of the seat along its forward axis and turns
            // kinematic so it rides with the vehicle.
            Assert.Equal(driverSeat.position + driverSeat.forward * 0.3f, player.transform.position);
            Assert.True(player.GetComponent<Rigidbody>().isKinematic);
            Assert.True(camera.IsChasing);

            // In the driver's seat the keys drive instead of walking: W gives drive input (0, 1)
            // and Space holds the brake.
            Keyboard.current.SetKey(Key.W, true);
            Keyboard.current.SetKey(Key.Space, true);
            Frames(1);
            Assert.Equal(new Vector2(0f, 1f), seat.DriveInput);
            Assert.True(seat.BrakeHeld);
            // F5 switches from the chase view to the cabin view.
            Press(Key.F5);
            Assert.True(camera.InCabin && !camera.IsChasing);

            // E only raises ExitRequested. Standing up is done separately, here by StandLocal 2.5
            // m to the car's −X side, after which every seat and camera flag is cleared.
            Press(Key.E);
            Assert.Equal(1, exits);
            seat.StandLocal(car.transform.position + new Vector3(-1f, 0f, 0f) * 2.5f);
            Frames(1);
            Assert.False(seat.IsSeated || seat.InVehicle || camera.InCabin || camera.IsChasing);
            Assert.True(Part<PlayerMovement>(player).enabled);
            Assert.False(player.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void TheServerCorrectsAPlayerWhoMovesFasterThanHeCan()
        {
            HostWithPlayer();
            NetworkPlayer guest = Guest(out _);
            var sync = Part<PlayerNetworkSync>(guest);
            Frames(4);
            Vector3 start = guest.transform.position;

            // The guest's body is moved 30 m at once; within four frames the server counts one
            // violation, pulls it back within 2 m of where it was and logs it.
            guest.transform.position = start + new Vector3(30f, 0f, 0f);
            Frames(4);

            Assert.Equal(1, sync.Violations);
            Assert.True(guest.transform.position.x - start.x < 2f);
            Assert.Contains(Log, l => l.Contains("двигался быстрее допустимого"));
        }

        [Fact]
        public void AnotherPlayersStateReachesHisCopy_HeFallsEmotesAndTurnsAsSentAndTheServerCountsTheFall()
        {
            HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            var ragdoll = Part<RagdollController>(guest);
            Animator animator = guest.GetComponentInChildren<Animator>();
            Vector3 hips = guest.transform.position + new Vector3(0.5f, -0.6f, 0f);
            // A down snapshot with hip position and rotation, as the guest's game sends while
            // ragdolled.
            var down = new PlayerSnapshot { Yaw = 90f, Ragdolled = true, HipsPosition = hips, HipsRotation = Quaternion.Euler(90f, 0f, 0f) };

            using (RpcCaller.SpeakFor(connection)) Rpc(Part<PlayerNetworkSync>(guest), "ServerReceiveSnapshot", down);
            // The remote copy goes into ragdoll at once, with the hips exactly where the snapshot
            // put them; the server counts the fall one frame later.
            Assert.True(ragdoll.IsRemote && ragdoll.IsRagdolled);
            Assert.Equal(hips, ragdoll.HipsPosition);
            Frames(1);
            Assert.Equal(1, guest.Falls);

            // A standing, emoting snapshot. After a second the copy is up, plays the talk emote,
            // faces 90 degrees and animates at speed 3.
            var up = new PlayerSnapshot { Yaw = 90f, Speed = 3f, Grounded = true, Emoting = true, EmoteIndex = PlayerEmoteIds.Talk };
            using (RpcCaller.SpeakFor(connection)) Rpc(Part<PlayerNetworkSync>(guest), "ServerReceiveSnapshot", up);
            Seconds(1f);
            Assert.False(ragdoll.IsDown);
            Assert.True(animator.GetBool(PlayerEmoteIds.IsEmotingParam));
            Assert.Equal(PlayerEmoteIds.Talk, animator.GetInteger(PlayerEmoteIds.EmoteIndexParam));
            Assert.Equal(90f, guest.transform.Find("Model").eulerAngles.y, 0);
            Assert.Equal(3f, animator.GetFloat(PlayerAnimatorParams.Speed), 1);
        }

        [Fact]
        public void PunchesHurtAnotherPlayerUntilAKnockOutAnnouncedInChatAndHeWakesAfterTheCount()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out _);
            var victim = Part<PlayerCombat>(guest);
            // One metre along +Z, close enough and in front, so the punch lands.
            PlaceAt(guest, host.transform.position + Vector3.forward);

            // The first punch takes exactly PunchDamage.
            Click(Mouse.current.leftButton);
            Assert.Equal(victim.MaxHealth - victim.Config.PunchDamage, victim.Health, 3);
            // Seven more punches, each after PunchCooldown, make eight in all, which knock the
            // guest out; the server announces it as the last chat line.
            for (int i = 0; i < 7; i++)
            {
                Seconds(victim.Config.PunchCooldown);
                Click(Mouse.current.leftButton);
            }

            Assert.Equal(FighterState.KnockedOut, victim.State);
            Assert.Equal($"{host.PlayerName} отправил в нокаут Гость", Chat.History.Last().Describe());
            // After the knockout count plus a tenth of a second he is back on his feet with
            // KnockoutRecoverHealth.
            Seconds(victim.Config.KnockoutSeconds + 0.1f);
            Assert.Equal(FighterState.Fine, victim.State);
            Assert.Equal(victim.Config.KnockoutRecoverHealth, victim.Health, 3);
        }

        [Fact]
        public void ADrinkGivesAKnife_TwoStabsKillAndHoldingEOverTheBodyRevivesIt()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out _);
            var combat = Part<PlayerCombat>(host);
            var victim = Part<PlayerCombat>(guest);
            GameObject beer = Find("Beer");
            Vector3 home = beer.transform.position;

            LookAt(host, beer.transform.position);
            // Looking at the beer and pressing E picks it up.
            Press(Key.E);
            Assert.True(combat.HoldingDrink);
            // The beer is moved away so the check below shows drinking returns it to where it
            // started.
            beer.transform.position += Vector3.up * 0.5f;
            // Q drinks: Drunk equals BeerStrength, a knife is granted and the drink leaves the
            // hand.
            Press(Key.Q);
            Assert.Equal(combat.Config.BeerStrength, combat.Drunk, 2);
            Assert.True(combat.HasKnife);
            Assert.False(combat.HoldingDrink);
            Assert.Equal(home, beer.transform.position);

            // A second Q draws the knife.
            Press(Key.Q);
            Assert.True(combat.KnifeOut);
            PlaceAt(guest, host.transform.position + Vector3.forward);
            LookAt(host, guest.transform.position);
            // Two stabs, the second after KnifeCooldown, kill the guest, and the chat line names
            // the killer and the victim.
            Click(Mouse.current.leftButton);
            Seconds(combat.Config.KnifeCooldown);
            Click(Mouse.current.leftButton);
            Assert.Equal(FighterState.Dead, victim.State);
            Assert.Equal($"{host.PlayerName} зарезал Гость", Chat.History.Last().Describe());

            // Holding E over the body for ReviveHoldSeconds plus a tenth revives him with
            // ReviveHealth.
            Keyboard.current.SetKey(Key.E, true);
            Seconds(combat.Config.ReviveHoldSeconds + 0.1f);
            Assert.Equal(FighterState.Fine, victim.State);
            Assert.Equal(combat.Config.ReviveHealth, victim.Health, 3);
        }

        [Fact]
        public void GKnocksThePlayerDownUntilHeGetsUpAndAHardHitDoesTooWhileAPunchOnlyStaggers()
        {
            NetworkPlayer player = HostWithPlayer();
            var ragdoll = Part<RagdollController>(player);
            var movement = Part<PlayerMovement>(player);
            Transform hips = player.transform.Find("Model");
            // The Model transform's local rotation taken while standing is the reference for
            // upright.
            Quaternion standing = hips.localRotation;

            // G drops the player into ragdoll, turns movement off and counts one fall.
            Press(Key.G);
            Assert.True(ragdoll.IsRagdolled);
            Assert.False(movement.enabled);
            Assert.NotEqual(standing, hips.localRotation);
            Assert.Equal(1, player.Falls);
            // After two seconds the ragdoll has ended but he is still down; 0.7 s more has him
            // standing, moving and upright again.
            Seconds(2f);
            Assert.False(ragdoll.IsRagdolled);
            Assert.True(ragdoll.IsDown);
            Seconds(0.7f);
            Assert.False(ragdoll.IsDown);
            Assert.True(movement.enabled);
            Assert.Equal(standing, hips.localRotation);

            // An impact of 35 only staggers; one of 60 knocks him into ragdoll.
            ragdoll.ReceiveImpact(Vector3.forward * 35f);
            Assert.False(ragdoll.IsDown);
            Assert.True(movement.IsStaggered);
            ragdoll.ReceiveImpact(Vector3.forward * 60f);
            Assert.True(ragdoll.IsRagdolled);
        }

        [Fact]
        public void AKnockOutByTheServerHoldsThePlayerDownUntilTheCountEnds()
        {
            NetworkPlayer player = HostWithPlayer();
            var ragdoll = Part<RagdollController>(player);
            var combat = Part<PlayerCombat>(player);

            // A six-second knockout from the server holds the ragdoll even when G is pressed; it
            // ends only when the six seconds are up and the fighter is fine again.
            combat.ServerSpiritDown(6f);
            Frames(1);
            Assert.True(ragdoll.IsRagdolled);
            Press(Key.G);
            Seconds(3f);
            Assert.True(ragdoll.IsRagdolled);

            Seconds(3f);
            Assert.Equal(FighterState.Fine, combat.State);
            Assert.False(ragdoll.IsDown);
        }

        [Fact]
        public void ANearbyPlayersVoiceIsPlayedFromHisHeadAndMarksHimSpeaking_AFarOneIsNotHeard_PushToTalkSendsOurs()
        {
            BootToMenu();
            var voice = new LoopbackVoice();
            // The loopback service replaces the registered one before EnterWorld, so the spawned
            // players use it rather than a microphone.
            ServiceLocator.Unregister<IVoiceService>();
            ServiceLocator.Register<IVoiceService>(voice);
            NetworkPlayer host = EnterWorld();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            AudioSource head = guest.transform.Find("Voice").GetComponent<AudioSource>();
            var packet = new byte[64];
            // Thirty-two 16-bit samples of i × 1000 fill the 64-byte packet; the loopback
            // decompression copies them through unchanged.
            for (int i = 0; i < 32; i++) BitConverter.GetBytes((short)(i * 1000)).CopyTo(packet, 2 * i);

            using (RpcCaller.SpeakFor(connection)) Rpc(Part<PlayerVoice>(guest), "ServerVoiceRpc", packet);

            // Receiving the packet marks the guest as speaking and starts the audio source at his
            // head.
            Assert.True(VoiceRoster.GetOrCreate().IsSpeaking(guest.OwnerId, Time.unscaledTime));
            Assert.True(head.isPlaying);
            var heard = new float[40];
            head.clip.GetData(heard, 0);
            // Sample 31 reads as 31000 / 32768 after scaling to −1..1; sample 32 lies past the
            // packet and is silent.
            Assert.Equal(31000 / 32768f, heard[31], 4);
            Assert.Equal(0f, heard[32]);

            // At 50 m, and after the speaking hold has run out, a new packet no longer marks him
            // speaking.
            PlaceAt(guest, host.transform.position + new Vector3(0f, 0f, 50f));
            Seconds(VoiceRoster.SpeakingHoldSeconds + 0.1f);
            using (RpcCaller.SpeakFor(connection)) Rpc(Part<PlayerVoice>(guest), "ServerVoiceRpc", packet);
            Assert.False(VoiceRoster.GetOrCreate().IsSpeaking(guest.OwnerId, Time.unscaledTime));

            // Holding V for two frames opens recording and transmission, and the host is marked
            // speaking as well.
            Keyboard.current.SetKey(Key.V, true);
            Frames(2);
            Assert.True(voice.Recording);
            Assert.True(Part<PlayerVoice>(host).IsTransmitting);
            Assert.True(VoiceRoster.GetOrCreate().IsSpeaking(host.OwnerId, Time.unscaledTime));
        }

        [Fact]
        public void AnotherPlayersNameShowsOverHisHeadNearbyInFrontAndSaysWhenHeSpeaks()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out _);
            var tag = guest.GetComponent<PlayerNameTag>();
            Frames(1);
            // At his own spawn point the guest's tag is hidden.
            Assert.False(tag.IsShown);

            // Six metres along +Z the tag shows his name; once he is marked speaking it switches
            // to the localised speaking form.
            PlaceAt(guest, host.transform.position + new Vector3(0f, 0f, 6f));
            Assert.True(tag.IsShown);
            Assert.Equal("Гость", tag.Text);
            VoiceRoster.GetOrCreate().MarkSpeaking(guest.OwnerId, Time.unscaledTime);
            Frames(1);
            Assert.Equal(Loc.T("voice.speaking_tag", "Гость"), tag.Text);

            // At 40 m the tag is hidden again.
            PlaceAt(guest, host.transform.position + new Vector3(0f, 0f, 40f));
            Assert.False(tag.IsShown);
        }

        [Fact]
        public void WalkingSoundsStepsOnTheGroundAndJumpingAndFallingSoundTheBody()
        {
            NetworkPlayer player = HostWithPlayer();
            var footsteps = Part<PlayerFootsteps>(player);
            var body = Part<PlayerBodySounds>(player);

            LookAt(player, player.transform.Find("Eyes").position + new Vector3(-1f, 0f, -1f));
            Keyboard.current.SetKey(Key.W, true);
            // One second of walking gives three steps, played with the clip named for concrete.
            Seconds(1f);
            Assert.Equal(3, footsteps.StepCount);
            Assert.Equal("stepsConcrete", player.GetComponent<AudioSource>().LastOneShot.name);

            // A jump plays one body sound, and a G fall plays a second.
            Press(Key.Space);
            Assert.Equal(1, body.Played);
            Press(Key.G);
            Assert.Equal(2, body.Played);
        }

        [Fact]
        public void TheDebugOverlayShowsTheInputWhileTheDebugPanelsAreOn()
        {
            NetworkPlayer player = HostWithPlayer();
            Keyboard.current.SetKey(Key.W, true);
            Press(Key.Space);
            // With the panels off, the player-input panel is not drawn.
            Assert.DoesNotContain(GUI.DrawnThisFrame, t => t.StartsWith("Ввод игрока"));

            DebugPanels.Visible = true;
            Frames(1);
            // Once the panels are on, the held W reads as move (0, 1), the single Space press is
            // counted and the body is still in the air.
            string panel = GUI.DrawnThisFrame.Single(t => t.StartsWith("Ввод игрока"));
            Assert.Contains("Move: 0.00, 1.00", panel);
            Assert.Contains("Нажатия — Jump 1, Interact 0", panel);
            Assert.Contains("На земле: нет", panel);
        }

        [Fact]
        public void TheMouseTurnsTheFirstPersonViewF5GoesBehindTheShoulderAndCrouchingLowersTheEyes()
        {
            NetworkPlayer player = HostWithPlayer();
            var camera = Part<PlayerCamera>(player);
            Transform eyes = player.transform.Find("Eyes");
            GameSettings settings = SettingsService.GetOrCreate().Current;

            Mouse.current.delta.SetValue(new Vector2(100f, 50f));
            Frames(1);
            // A delta of (100, 50) turns yaw by 100 × 0.09 × sensitivity, 9 degrees at sensitivity
            // 1, and tilts the eyes up by half as much. DeltaAngle turns the 0..360 euler angle
            // into a signed one.
            Assert.Equal(100f * 0.09f * settings.MouseSensitivity, camera.Yaw, 3);
            Assert.Equal(-50f * 0.09f * settings.MouseSensitivity, Mathf.DeltaAngle(0f, eyes.eulerAngles.x), 3);
            Assert.Equal(eyes.position, camera.ViewCamera.transform.position);
            Assert.Equal(settings.FieldOfView, camera.ViewCamera.fieldOfView);

            Press(Key.F5);
            Assert.True(camera.IsThirdPerson);
            // Behind the shoulder, the camera sits 3.5 m from the eyes.
            Assert.Equal(3.5f, Vector3.Distance(eyes.position, camera.ViewCamera.transform.position), 0);

            Press(Key.F5);
            float standing = eyes.localPosition.y;
            Keyboard.current.SetKey(Key.LeftCtrl, true);
            Frames(30);
            // Thirty frames of crouching lower the eyes by 0.7 m.
            Assert.Equal(standing - 0.7f, eyes.localPosition.y, 3);
        }

    }

    public class PlayerMovementRuleTests
    {
        [Fact]
        public void AJumpReachesItsHeightAndTheMoveAccelerationLandsOnTheGoalWithinItsCap()
        {
            // sqrt(2 × 9.81 × 1.1) ≈ 4.6456 m/s; a negative height gives 0.
            Assert.Equal(4.6456f, MovementMath.JumpVelocity(1.1f, 9.81f), 3);
            Assert.Equal(0f, MovementMath.JumpVelocity(-1f, 9.81f));
            // Reaching 2 m/s from rest in 0.02 s needs 100 m/s², capped at 50. For 0.5 m/s it
            // needs 25, under the cap of 100, so it comes back whole. A zero time step gives zero
            // instead of dividing by it.
            Assert.Equal(new Vector3(0f, 0f, 50f), MovementMath.MoveAcceleration(Vector3.zero, new Vector3(0f, 0f, 2f), 50f, 0.02f));
            Assert.Equal(new Vector3(0f, 0f, 25f), MovementMath.MoveAcceleration(Vector3.zero, new Vector3(0f, 0f, 0.5f), 100f, 0.02f));
            Assert.Equal(Vector3.zero, MovementMath.MoveAcceleration(Vector3.zero, Vector3.one, 50f, 0f));
        }

        [Fact]
        public void TheLeashHoldsBackOnlyMotionAwayFromItsAnchor()
        {
            Vector3 away = new Vector3(1f, 0f, 0f);
            // The outward part of (1, 0, 1) is 1: strength 1 removes it all and 0.5 removes half.
            // Motion toward the anchor is untouched, strength 3 stops at zero instead of
            // reversing, and a zero direction leaves velocity alone.
            Assert.Equal(new Vector3(0f, 0f, 1f), MovementMath.ApplyLeash(new Vector3(1f, 0f, 1f), away, 1f));
            Assert.Equal(new Vector3(0.5f, 0f, 1f), MovementMath.ApplyLeash(new Vector3(1f, 0f, 1f), away, 0.5f));
            Assert.Equal(new Vector3(-1f, 0f, 0f), MovementMath.ApplyLeash(new Vector3(-1f, 0f, 0f), away, 1f));
            Assert.Equal(new Vector3(0f, 0f, 0f), MovementMath.ApplyLeash(new Vector3(1f, 0f, 0f), away, 3f));
            Assert.Equal(new Vector3(1f, 0f, 0f), MovementMath.ApplyLeash(new Vector3(1f, 0f, 0f), Vector3.zero, 1f));
        }

        [Fact]
        public void TheRideSpringTheWalkableSlopeAndTheCrouchCapsule()
        {
            // The expected 30 − 6 matches 300 × (1 − 0.9) less 30 × 0.2.
            Assert.Equal(30f - 6f, MovementMath.SpringAcceleration(1f, 0.9f, 0.2f, 300f, 30f), 3);
            // The slope limit is inclusive: 45 degrees is walkable at a 45-degree limit, 46 is
            // not.
            Assert.True(MovementMath.IsWalkable(Quaternion.Euler(45f, 0f, 0f) * Vector3.up, 45f));
            Assert.False(MovementMath.IsWalkable(Quaternion.Euler(46f, 0f, 0f) * Vector3.up, 45f));
            MovementMath.CapsuleShape(1f, 2f, 0.3f, 0.4f, out float height, out float centre);
            Assert.Equal(0.8f, height, 5);
            Assert.Equal(-0.3f, centre, 5);
        }

        [Fact]
        public void SprintStaminaDrainsToExhaustionAndSprintWaitsForThirtyPercent()
        {
            var stamina = new SprintStamina();
            // With stamina off, every tick allows sprint and the value stays at 1.
            Assert.True(stamina.Tick(1f, true));
            Assert.Equal(1f, stamina.Value);

            stamina.Enabled = true;
            // Two sprinting seconds exhaust it. Exhaustion outlasts a further 0.4 s of held sprint
            // and clears after the next 0.2 s tick without sprint; Refill sets the value back to
            // 1.
            Assert.True(stamina.Tick(1f, true));
            Assert.True(stamina.Tick(1f, true));
            Assert.True(stamina.Exhausted);
            Assert.False(stamina.Tick(1f, true));
            Assert.False(stamina.Tick(0.4f, true));
            Assert.True(stamina.Exhausted);
            Assert.False(stamina.Tick(0.2f, false));
            Assert.False(stamina.Exhausted);
            Assert.False(stamina.Tick(0f, true));
            stamina.Refill();
            Assert.Equal(1f, stamina.Value);
        }

        [Fact]
        public void TheMovementConfigNamesWhatDoesNotFitTogether()
        {
            var config = ScriptableObject.CreateInstance<PlayerMovementConfig>();
            // A default config passes; raising crouch height to 2 and walk speed to 9 yields both
            // messages, in that order.
            Assert.Empty(config.Validate());
            typeof(PlayerMovementConfig).GetField("_crouchHeight", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(config, 2f);
            typeof(PlayerMovementConfig).GetField("_walkSpeed", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(config, 9f);
            Assert.Equal(new[] { "Рост в приседе должен быть меньше роста стоя.", "Бег медленнее ходьбы." }, config.Validate());
        }
    }

    public class CombatRuleTests
    {
        /// <summary>
        /// One default config shared by every test in the class; the tests only read it.
        /// </summary>
        static readonly CombatConfig Config = ScriptableObject.CreateInstance<CombatConfig>();

        [Fact]
        public void AKnifeCutsTheSameDrunkOrNotWhileADrunkFistHitsHarder()
        {
            // A knife deals KnifeDamage however drunk the attacker is. A fist grows with drink,
            // and at 3 it deals exactly PunchDamage × DrunkPunchBonus.
            Assert.Equal(Config.KnifeDamage, CombatRules.Damage(true, 1f, Config));
            Assert.Equal(16.8f, CombatRules.Damage(false, 0.5f, Config), 3);
            Assert.Equal(Config.PunchDamage * Config.DrunkPunchBonus, CombatRules.Damage(false, 3f, Config), 3);
        }

        [Fact]
        public void AHitHurtsUntilHealthIsGoneThenAKnifeKillsAndAFistKnocksOut()
        {
            // 20 − 14 leaves 6 and only hurts. 10 − 14 would go below zero, so health is floored
            // at 0 and a fist knocks out, while a knife that empties health kills.
            Assert.Equal(HitResult.Hurt, CombatRules.Apply(20f, 14f, false, out float left));
            Assert.Equal(6f, left);
            Assert.Equal(HitResult.KnockedOut, CombatRules.Apply(10f, 14f, false, out left));
            Assert.Equal(0f, left);
            Assert.Equal(HitResult.Killed, CombatRules.Apply(55f, 55f, true, out _));
        }

        [Fact]
        public void ABlowReachesOnlyInsideTheConeAndTheReach()
        {
            Vector3 forward = new Vector3(0f, 0f, 1f);
            // A target 1 m ahead and 0.5 m aside is 1.12 m away horizontally and about 27 degrees
            // off, inside 1.7 m and 55 degrees; the 3 m height difference does not count against
            // the reach.
            Assert.True(CombatRules.InReach(Vector3.zero, forward, new Vector3(0.5f, 3f, 1f), 1.7f, 55f));
            Assert.False(CombatRules.InReach(Vector3.zero, forward, new Vector3(0f, 0f, -1f), 1.7f, 55f));
            Assert.False(CombatRules.InReach(Vector3.zero, forward, new Vector3(0f, 0f, 2f), 1.7f, 55f));
            // A target 0.1 m behind is still hit, so very close targets count in any direction,
            // while 1 m straight behind or 2 m ahead are not.
            Assert.True(CombatRules.InReach(Vector3.zero, forward, new Vector3(0f, 0f, -0.1f), 1.7f, 55f));
            // A facing pointing straight up reaches nothing.
            Assert.False(CombatRules.InReach(Vector3.zero, new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f), 1.7f, 55f));
        }

        [Fact]
        public void HealthComesBackAfterAQuietSpellDrinkAddsUpToOneAndDrinkMakesFallingEasier()
        {
            // No healing before RegenDelay; at the delay one second adds RegenPerSecond, and the
            // total is capped at MaxHealth.
            Assert.Equal(50f, CombatRules.Regen(50f, Config.RegenDelay - 0.1f, 1f, Config));
            Assert.Equal(50f + Config.RegenPerSecond, CombatRules.Regen(50f, Config.RegenDelay, 1f, Config));
            Assert.Equal(Config.MaxHealth, CombatRules.Regen(99f, 10f, 1f, Config));
            // Drink adds 0.8 + 0.5 and is capped at 1; the fall threshold scale runs from 1 when
            // sober to DrunkFallThreshold when fully drunk.
            Assert.Equal(1f, CombatRules.Drink(0.8f, 0.5f));
            Assert.Equal(1f, CombatRules.FallThresholdScale(0f, Config));
            Assert.Equal(Config.DrunkFallThreshold, CombatRules.FallThresholdScale(1f, Config));
        }

        [Fact]
        public void TheFirstPersonStrikeWindsUpStrikesAndReturnsAndTheArmsKeepOffWalls()
        {
            // With a 0.28 s wind-up in a 0.5 s strike, the wind-up weight peaks at 0.28, the
            // strike weight at 0.5, and both are back at zero at the start and by 1.
            FirstPersonViewMath.StrikeWeights(0f, 0.28f, 0.5f, out float wind, out float strike);
            Assert.Equal((0f, 0f), (wind, strike));
            FirstPersonViewMath.StrikeWeights(0.28f, 0.28f, 0.5f, out wind, out strike);
            Assert.Equal((1f, 0f), (wind, strike));
            FirstPersonViewMath.StrikeWeights(0.5f, 0.28f, 0.5f, out wind, out strike);
            Assert.Equal((0f, 1f), (wind, strike));
            FirstPersonViewMath.StrikeWeights(1f, 0.28f, 0.5f, out wind, out strike);
            Assert.Equal((0f, 0f), (wind, strike));
            // An obstacle 0.1 m ahead of 0.75 m arms calls for 0.65 m of pull-back, capped at 0.4;
            // nothing hit (float.MaxValue) means none.
            Assert.Equal(0.4f, FirstPersonViewMath.PullBack(0.1f, 0.75f, 0.4f));
            Assert.Equal(0f, FirstPersonViewMath.PullBack(float.MaxValue, 0.75f, 0.4f));
            // With 0 as the second argument the bob is zero.
            Assert.Equal(Vector2.zero, FirstPersonViewMath.Bob(1.3f, 0f, 0.012f));
        }
    }

    public class PlayerNetworkRuleTests : PlayerTest
    {
        [Fact]
        public void AnImpactIsAppliedWhereItsBodyIsSimulatedSentToItsOwnerOrDropped()
        {
            // In these cases, with the first flag false the impact is applied locally. With it
            // true, a false second flag ignores it, a true third applies it locally, and otherwise
            // the fourth chooses between sending to the owner and ignoring.
            Assert.Equal(ImpactRoute.Local, ImpactRouting.Decide(false, false, false, false));
            Assert.Equal(ImpactRoute.Ignore, ImpactRouting.Decide(true, false, true, true));
            Assert.Equal(ImpactRoute.Local, ImpactRouting.Decide(true, true, true, true));
            Assert.Equal(ImpactRoute.SendToOwner, ImpactRouting.Decide(true, true, false, true));
            Assert.Equal(ImpactRoute.Ignore, ImpactRouting.Decide(true, true, false, false));
        }

        [Fact]
        public void AReportedMoveIsCutToWhatTheBodyCanReachButFallsAreFree()
        {
            Vector3 from = Vector3.zero;
            // A NaN target is corrected to the start. Over zero elapsed time nothing is corrected.
            // A 2 m step in 0.1 s is cut to 6 × 0.1 + 0.2 = 0.8 and a 3 m rise to 5 × 0.1 + 0.2 =
            // 0.7, while a 30 m drop passes unclamped.
            Assert.True(MovementValidation.Clamp(from, new Vector3(float.NaN, 0f, 0f), 0.1f, 6f, 5f, 0.2f, out Vector3 allowed));
            Assert.Equal(from, allowed);
            Assert.False(MovementValidation.Clamp(from, new Vector3(9f, 0f, 0f), 0f, 6f, 5f, 0.2f, out allowed));
            Assert.True(MovementValidation.Clamp(from, new Vector3(2f, 0f, 0f), 0.1f, 6f, 5f, 0.2f, out allowed));
            Assert.Equal(0.8f, allowed.x, 5);
            Assert.True(MovementValidation.Clamp(from, new Vector3(0f, 3f, 0f), 0.1f, 6f, 5f, 0.2f, out allowed));
            Assert.Equal(0.7f, allowed.y, 5);
            Assert.False(MovementValidation.Clamp(from, new Vector3(0f, -30f, 0f), 0.1f, 6f, 5f, 0.2f, out allowed));
        }

        [Fact]
        public void AClaimedIdMustBeWellFormedFreeAndOnSteamTheConnectionsOwn()
        {
            // Empty ids and ids containing a space are invalid, and an id bound elsewhere is
            // refused. A Steam id must equal the connection's own when that address is a Steam id,
            // and is accepted over a plain IP address.
            Assert.Equal(IdentityCheck.Invalid, IdentityValidation.Check("", false, "127.0.0.1"));
            Assert.Equal(IdentityCheck.Invalid, IdentityValidation.Check("guid:a b", false, "127.0.0.1"));
            Assert.Equal(IdentityCheck.BoundToOtherConnection, IdentityValidation.Check("guid:abc", true, "127.0.0.1"));
            Assert.Equal(IdentityCheck.SteamMismatch, IdentityValidation.Check("steam:76561197960266729", false, "76561197960266728"));
            Assert.Equal(IdentityCheck.Accept, IdentityValidation.Check("steam:76561197960266728", false, "76561197960266728"));
            Assert.Equal(IdentityCheck.Accept, IdentityValidation.Check("steam:76561197960266729", false, "127.0.0.1"));
            Assert.False(IdentityValidation.TryParseSteamId("steam:0", out _));
        }

        [Fact]
        public void AServerPushMustComeFromNearAfterTheCooldownAndLandOnTheTarget()
        {
            // 2 m is within the 3 m reach and 1 s meets the 1 s cooldown; 0.9 s, 4 m or an
            // infinite position is refused.
            Assert.True(PushValidation.IsPlausible(Vector3.zero, new Vector3(0f, 0f, 2f), 3f, 1f, 1f));
            Assert.False(PushValidation.IsPlausible(Vector3.zero, new Vector3(0f, 0f, 2f), 3f, 0.9f, 1f));
            Assert.False(PushValidation.IsPlausible(Vector3.zero, new Vector3(0f, 0f, 4f), 3f, 1f, 1f));
            Assert.False(PushValidation.IsPlausible(Vector3.zero, new Vector3(float.PositiveInfinity, 0f, 0f), 3f, 1f, 1f));

            var target = new GameObject("Target");
            NetworkObject networkObject = target.AddComponent<NetworkObject>();
            // With no collider a point 1 m from the object passes. With the default unit box at x
            // = 5 its near face is at 4.5, so 3.5 is 1 m off and passes while 2 is 2.5 m off and
            // fails. A disabled box fails even at its centre.
            Assert.True(PushValidation.IsTargetPlausible(NetworkObjectLike.From(networkObject), new Vector3(0f, 0f, 1f), 1.5f));
            BoxCollider box = target.AddComponent<BoxCollider>();
            target.transform.position = new Vector3(5f, 0f, 0f);
            Assert.True(PushValidation.IsTargetPlausible(NetworkObjectLike.From(networkObject), new Vector3(3.5f, 0f, 0f), 1.5f));
            Assert.False(PushValidation.IsTargetPlausible(NetworkObjectLike.From(networkObject), new Vector3(2f, 0f, 0f), 1.5f));
            box.enabled = false;
            Assert.False(PushValidation.IsTargetPlausible(NetworkObjectLike.From(networkObject), new Vector3(5f, 0f, 0f), 1.5f));
        }
    }

    public class PlayerViewRuleTests
    {
        [Fact]
        public void TheMouseTurnsByPixelsTheStickBySpeedAndEitherMayBeInverted()
        {
            // The mouse scales pixels by 0.09 to give (9, 4.5). The stick gives 1 × 160 × 0.5 = 80
            // per axis, with Y inverted to −80.
            Assert.Equal(new Vector2(9f, 4.5f), CameraMath.LookDegrees(new Vector2(100f, 50f), true, 0.09f, 160f, 0.5f, false));
            Assert.Equal(new Vector2(80f, -80f), CameraMath.LookDegrees(new Vector2(1f, 1f), false, 0.09f, 160f, 0.5f, true));
            float yaw = 350f, pitch = 80f;
            // Yaw 350 + 20 wraps to 10; pitch 80 − (−10) = 90 is clamped to 85.
            CameraMath.ApplyLook(ref yaw, ref pitch, new Vector2(20f, -10f), -85f, 85f);
            Assert.Equal((10f, 85f), (yaw, pitch));
        }

        [Fact]
        public void TheEyesFollowTheHeightAndTheCameraStopsShortOfWallsAndAboveTheGround()
        {
            Assert.Equal(0.1f, CameraMath.EyeHeight(2f, 1.2f, 0.1f), 5);
            // With no hit the full 3.5 m is kept; a hit at 1 m leaves 1 − 0.05 = 0.95, and a hit
            // closer than the margin gives 0 instead of a negative distance.
            Assert.Equal(3.5f, CameraMath.ObstructedDistance(3.5f, false, 1f, 0.05f));
            Assert.Equal(0.95f, CameraMath.ObstructedDistance(3.5f, true, 1f, 0.05f), 5);
            Assert.Equal(0f, CameraMath.ObstructedDistance(3.5f, true, 0.01f, 0.05f));
            // A camera below the ground is lifted to ground + 0.3; one already above stays put.
            Assert.Equal(0.3f, CameraMath.KeepAboveGround(-1f, 0f, 0.3f));
            Assert.Equal(2f, CameraMath.KeepAboveGround(2f, 0f, 0.3f));
        }

        [Fact]
        public void TheTouchStickTravelsNoFurtherThanItsRing()
        {
            // (150, 0) is cut back to the 100 ring; (30, 40) has length 50 and passes unchanged.
            Assert.Equal(new Vector2(100f, 0f), TouchMath.Clamp(new Vector2(150f, 0f), 100f));
            Assert.Equal(new Vector2(30f, 40f), TouchMath.Clamp(new Vector2(30f, 40f), 100f));
        }
    }

    public class PlayerInputRuleTests : PlayerTest
    {
        /// <summary>
        /// Reads the controls asset from the JSON file beside the test binaries, building a fresh
        /// asset on every call so rebinds in one test do not reach another.
        /// </summary>
        static InputActionAsset Controls()
            => InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, Host.Scenes.PlayerControlsFile)));

        [Fact]
        public void KeysAreNamedAsAPlayerReadsThemAndPromptsNameTheBoundKey()
        {
            Assert.Equal("ЛКМ", KeyNames.OfPath("<Mouse>/leftButton"));
            Assert.Equal("Пробел", KeyNames.OfPath("<Keyboard>/space"));
            Assert.Equal("Shift", KeyNames.OfPath("<Keyboard>/leftShift"));
            Assert.Equal("Ctrl", KeyNames.OfPath("<Keyboard>/leftCtrl"));
            Assert.Equal("Esc", KeyNames.OfPath("<Keyboard>/escape"));
            // An action with no bound key, Fly here, is left as its action name; with no asset,
            // Move still reads as WASD.
            Assert.Equal("WASD — идти, E — взять, Fly", KeyNames.Expand("{key:Move} — идти, {key:Interact} — взять, {key:Fly}", Controls()));
            Assert.Equal("WASD", KeyNames.Expand("{key:Move}", null));
        }

        [Fact]
        public void TheRebindableKeysAreTheKeyboardOnesAndEscapeCancelsARebind()
        {
            InputActionAsset controls = Controls();
            List<KeyRebinder.Entry> entries = KeyRebinder.Entries(controls);
            // Fourteen keyboard entries, the first being forward on W. Look has no keyboard
            // binding for up, so the search returns −1.
            Assert.Equal(14, entries.Count);
            Assert.Equal(("key.forward", "W"), (entries[0].Label, entries[0].Current));
            Assert.Equal(-1, KeyRebinder.FindKeyboardBinding(controls.FindActionMap("Player").FindAction("Look"), "up"));

            string result = "not yet";
            var rebinder = new KeyRebinder();
            // Escape cancels the rebind: the callback still runs with null, replacing the initial
            // text, and rebinding stops.
            rebinder.Start(controls, entries[4], json => result = json);
            Assert.True(rebinder.IsRebinding);
            Keyboard.current.SetKey(Key.Escape, true);
            Frames(1);
            Assert.Null(result);
            Assert.False(rebinder.IsRebinding);
        }
    }

    public class PlayerSoundRuleTests : PlayerTest
    {
        [Fact]
        public void TheVoiceBufferPlaysWhatCameInOrderDropsTheOldestWhenFullAndIsSilentWhenEmpty()
        {
            // Room for four samples.
            var buffer = new VoiceBuffer(4);
            var pcm = new byte[12];
            // Six samples of i × 4096, which read back as i / 8: 0, 0.125, 0.25 and so on up to
            // 0.625.
            for (int i = 0; i < 6; i++) BitConverter.GetBytes((short)(i * 4096)).CopyTo(pcm, 2 * i);
            var played = new float[5];

            // Three written and five read: the buffer drains and the rest of the read is silence.
            buffer.WritePcm16(pcm, 3);
            buffer.Read(played);
            Assert.Equal(new[] { 0f, 0.125f, 0.25f, 0f, 0f }, played);

            // Six samples written into room for four keep the newest four, 0.25 to 0.625, and the
            // fifth read slot is silent.
            buffer.WritePcm16(pcm, 6);
            buffer.Read(played);
            Assert.Equal(new[] { 0.25f, 0.375f, 0.5f, 0.625f, 0f }, played);
        }

        [Fact]
        public void ASpeakerIsSpeakingForAMomentAfterHisLastPacketAndMutingSilencesHim()
        {
            var roster = VoiceRoster.GetOrCreate();
            // The speaking hold is inclusive at its end, 10.5 already lies past it, and an id
            // never marked is not speaking.
            roster.MarkSpeaking(3, 10f);
            Assert.True(roster.IsSpeaking(3, 10f + VoiceRoster.SpeakingHoldSeconds));
            Assert.False(roster.IsSpeaking(3, 10.5f));
            Assert.False(roster.IsSpeaking(4, 10f));

            // Volume is capped at MaxVolume, muting reads as 0, and Forget restores volume 1 and
            // unmutes.
            roster.SetVolume(3, 5f);
            Assert.Equal(VoiceRoster.MaxVolume, roster.VolumeOf(3));
            roster.SetMuted(3, true);
            Assert.Equal(0f, roster.VolumeOf(3));
            roster.Forget(3);
            Assert.Equal(1f, roster.VolumeOf(3));
            Assert.False(roster.IsMuted(3));
        }

        [Fact]
        public void TheSurfaceUnderfootIsReadFromItsMaterialsOrNameAndIsConcreteOtherwise()
        {
            // With nothing below, the probe falls back to concrete; the lawn box tops out at y =
            // 0, one metre under the probe point.
            Assert.Equal(SurfaceKind.Concrete, SurfaceProbe.Detect(Vector3.zero));
            var lawn = new GameObject("Lawn");
            lawn.AddComponent<BoxCollider>().size = new Vector3(4f, 1f, 4f);
            lawn.transform.position = new Vector3(0f, -0.5f, 0f);
            Assert.Equal(SurfaceKind.Concrete, SurfaceProbe.Detect(Vector3.up));
            // The collider's name is read first. A renderer material name overrides it, and a
            // physics material name overrides both.
            lawn.name = "Grass lawn";
            Assert.Equal(SurfaceKind.Grass, SurfaceProbe.Detect(Vector3.up));
            lawn.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Wood planks" };
            Assert.Equal(SurfaceKind.Wood, SurfaceProbe.Detect(Vector3.up));
            lawn.GetComponent<Collider>().sharedMaterial = new PhysicsMaterial("Snow");
            Assert.Equal(SurfaceKind.Snow, SurfaceProbe.Detect(Vector3.up));
        }

        [Fact]
        public void ALandingSoundsLouderTheFasterTheFallAndASynthesisedStepPeaksAtItsLevel()
        {
            // Landing volume grows from 0.2 at 1 to 0.5 at 7 and is held at 0.8 for a very hard
            // landing at 30.
            Assert.Equal(0.2f, PlayerBodySounds.LandVolume(1f), 5);
            Assert.Equal(0.5f, PlayerBodySounds.LandVolume(7f), 5);
            Assert.Equal(0.8f, PlayerBodySounds.LandVolume(30f), 5);
            // The thud holds exactly ceil(SampleRate × Duration) samples and peaks at 0.6. The
            // same argument yields the same samples every time.
            float[] step = FootstepSynth.CreateThudSamples(2);
            Assert.Equal(Mathf.CeilToInt(FootstepSynth.SampleRate * FootstepSynth.Duration), step.Length);
            Assert.Equal(0.6f, step.Max(Mathf.Abs), 5);
            Assert.Equal(step, FootstepSynth.CreateThudSamples(2));
        }
    }

    /// <summary>A microphone for the voice tests: what it "records" it hands on as is, and decodes bytes as they come.</summary>
    sealed class LoopbackVoice : IVoiceService
    {
        /// <summary>
        /// Set through SetRecording; the push-to-talk test reads it.
        /// </summary>
        public bool Recording;
        public int SampleRate => 16000;
        public void SetMicrophone(bool open) { }
        public void SetRecording(bool recording) => Recording = recording;

        public int ReadCompressed(byte[] buffer)
        {
            // While recording, each read returns 64 zeroed bytes, and 0 otherwise; the buffer must
            // hold at least 64 bytes.
            if (!Recording) return 0;
            Array.Clear(buffer, 0, 64);
            return 64;
        }

        public int Decompress(byte[] compressed, int length, byte[] pcm16)
        {
            // The compressed bytes are copied straight into pcm16 as 16-bit samples, so a packet
            // arrives unchanged; pcm16 must hold at least length bytes.
            Array.Copy(compressed, pcm16, length);
            return length;
        }
    }
}
