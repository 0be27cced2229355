/*
 * Tests the car in a running world and checks the pure rules behind it. VehicleTest holds the
 * shared helpers: it finds the car, turns points in the car's frame into world points, seats the
 * host as driver, holds keys, and sends a guest's interaction as that guest's connection.
 * VehicleJobTests cover what players see: getting in and out, driving, drift scoring, doors,
 * radio, engine sound, the seat HUD, the mechanic, water rescue and running someone down.
 * VehicleServerRuleTests cover what the server refuses or corrects. VehicleRuleTests call CarMath,
 * DriftSeries, EngineSoundRules and WaterRescueMath directly, with no world. The world tests set
 * positions and input, advance frames or seconds, and then read state back.
 */
using System.Linq;
using FishNet.Connection;
using FishNet.Object.Delegating;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Player;
using MineRex.UiKit;
using MineRex.Vehicles;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>The Priora parked south of the spawn, as the world holds it.</summary>
    public abstract class VehicleTest : AvatarTest
    {
        /// <summary>
        /// The car is looked up by name on every access rather than cached, so it always returns
        /// whatever object carries that name at that moment.
        /// </summary>
        protected static Vehicle Car => Find("Priora").GetComponent<Vehicle>();

        /// <summary>A point beside the car, in its own frame: x to its right, z to its front.</summary>
        protected static Vector3 Beside(float x, float y, float z) => Car.transform.TransformPoint(new Vector3(x, y, z));

        /// <summary>The host walks up to the driver's door, looks at its handle and presses E.</summary>
        protected NetworkPlayer HostDriving()
        {
            NetworkPlayer host = HostWithPlayer();
            PlaceAt(host, Beside(-2.3f, 0.9f, 0f));
            LookAt(host, Find("DoorHandle 0").transform.position);
            Press(Key.E);
            // Any test built on this helper fails here if the entry did not seat the host. It
            // fails at the cause rather than later in a driving assertion. Seat 0 is the one the
            // entry test shows to be the driver's seat.
            Assert.Equal(0, Car.LocalSeat);
            return host;
        }

        /// <summary>Holds a key for a while, as the player does.</summary>
        protected static void Hold(Key key, float seconds)
        {
            Keyboard.current.SetKey(key, true);
            Seconds(seconds);
            // The key is released after the wait, so later steps start with it up. A test that
            // needs a key held across other actions sets it directly instead.
            Keyboard.current.SetKey(key, false);
        }

        /// <summary>A guest standing at a point gets in the car, as his game's E on it sends it.</summary>
        protected static void GetIn(NetworkPlayer guest, NetworkConnection connection, Vector3 at)
        {
            PlaceAt(guest, at);
            // Inside the using scope the call counts as coming from that connection. The
            // interaction point is the car's own position. Whether the guest is in reach therefore
            // depends on where the guest was placed: the server rule tests show a guest 7 units
            // away gets no seat. The single frame lets the result arrive before the caller checks
            // it.
            using (RpcCaller.SpeakFor(connection)) Car.Interact(new InteractionContext(guest.gameObject, Car.transform.position));
            Frames(1);
        }

        protected static string Label(string name)
        {
            GameObject label = Find(name);
            // Returns null both when the object is missing and when it is inactive, so a hidden
            // label can be checked with Assert.Null.
            return label != null && label.activeSelf ? label.GetComponent<TextMeshProUGUI>().text : null;
        }
    }

    /// <summary>
    /// Player-facing behaviour of the car, driven through the same keys and looks a player uses.
    /// </summary>
    public class VehicleJobTests : VehicleTest
    {
        [Fact]
        public void TheDriverGetsInByTheDoorHandle_GuestsRideAlong_AFullCarRefusesTheNext_AndEGetsOut()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            Vehicle car = Car;
            PlaceAt(host, Beside(-2.3f, 0.9f, 0f));
            LookAt(host, Find("DoorHandle 0").transform.position);
            Assert.Equal(Loc.T("vehicle.drive", "Приора"), Part<Interactor>(host).Current.Prompt);

            Press(Key.E);
            Assert.Equal(0, car.OccupantOf(0));
            Assert.True(car.IsOwner);
            Assert.True(Part<PlayerSeat>(host).IsVehicleDriver);
            // The host ends exactly 0.3 units along the driver seat's forward from the seat point;
            // this is an exact equality, not a range.
            Assert.Equal(car.Seats[0].position + car.Seats[0].forward * 0.3f, host.transform.position);

            GetIn(guest, connection, Beside(2.3f, 0.9f, 0f));
            Assert.Equal(connection.ClientId, car.OccupantOf(1));
            Assert.Equal(car.Seats[1].position + car.Seats[1].forward * 0.3f, guest.transform.position);
            // A seated passenger's collider is switched off, so riders do not push against the
            // car's own body.
            Assert.False(guest.GetComponent<Collider>().enabled);
            GetIn(Guest(out NetworkConnection second), second, Beside(-2.3f, 0.9f, -1f));
            GetIn(Guest(out NetworkConnection third), third, Beside(2.3f, 0.9f, -1f));
            // Seats fill in the order players ask. The host (client 0) takes seat 0, and guests
            // entering from the right and the two rear positions take 1, 2 and 3. All four seats
            // are now full.
            Assert.Equal(new[] { 0, connection.ClientId, second.ClientId, third.ClientId }, Enumerable.Range(0, 4).Select(car.OccupantOf));

            NetworkPlayer late = Guest(out NetworkConnection fourth);
            GetIn(late, fourth, Beside(-2.3f, 0.9f, -2f));
            // A fifth player is refused. He appears in no seat, and the car reports the full-car
            // reason for him.
            Assert.DoesNotContain(fourth.ClientId, Enumerable.Range(0, 4).Select(car.OccupantOf));
            Assert.Equal(Loc.T("interaction.vehicle_full"), car.UnavailableReason(new InteractionContext(late.gameObject, car.transform.position)));

            // E while seated leaves the car. This frees seat 0, clears LocalSeat to -1 and drops
            // the car's owner.
            Press(Key.E);
            Assert.Equal(Vehicle.NoOne, car.OccupantOf(0));
            Assert.Equal(-1, car.LocalSeat);
            Assert.False(car.Owner.IsValid);
            Assert.False(Part<PlayerSeat>(host).IsSeated);
            // Only the x coordinate of the exit point is compared, to two decimals, against the
            // point (-1.6, 0, 0.1) in the car's frame on its left side.
            Assert.Equal(car.transform.TransformPoint(new Vector3(-1.6f, 0f, 0.1f)).x, host.transform.position.x, 2);
            // The whole entry and exit sequence must not log any error.
            Assert.Empty(Errors);
        }

        [Fact]
        public void TheKeysDriveTheCarThroughItsTyres_ItTurnsBrakesAndStops_AndItsWheelsSpinAndSteer()
        {
            NetworkPlayer host = HostWithPlayer();
            Vehicle car = Car;
            // In by the car itself: the front fender is nearest the driver's seat.
            PlaceAt(host, Beside(-2.3f, 0.9f, 0.8f));
            // Looking at a point on the front fender makes the car itself the interaction target
            // instead of a door handle. E from there still gives the driver's seat.
            LookAt(host, Beside(-0.85f, 1f, 1.6f));
            Assert.Same(car, Part<Interactor>(host).Current);
            Press(Key.E);
            Assert.Equal(0, car.LocalSeat);
            Vector3 start = car.transform.position;
            Transform rear = Find("Wheel RL").transform, front = Find("Wheel FL").transform;

            // After 1.5 s of W, the car must have covered 5 to 12 units along world z and at most
            // 0.5 sideways, so it is parked facing +z. Its height must stay within 5 cm, and a
            // rear wheel must have turned.
            Hold(Key.W, 1.5f);
            Vector3 travel = car.transform.position - start;
            Assert.InRange(travel.z, 5f, 12f);
            Assert.InRange(travel.x, -0.5f, 0.5f);
            Assert.InRange(car.ForwardSpeed, 7f, 12f);
            Assert.InRange(car.transform.position.y, start.y - 0.05f, start.y + 0.05f);
            Assert.NotEqual(Quaternion.identity, rear.localRotation);

            Keyboard.current.SetKey(Key.A, true);
            Seconds(0.8f);
            // Unity reports angles in 0 to 360, so 300 to 355 means the car has turned 5 to 60
            // degrees to the left. A steers to a negative angle.
            Assert.InRange(car.transform.eulerAngles.y, 300f, 355f);
            Assert.True(car.SteerAngle < -10f);
            // The axles: the front one turned by the steering, the rear one straight.
            Vector3 frontAxle = front.localRotation * Vector3.right, rearAxle = rear.localRotation * Vector3.right;
            // A wheel's axle is its local right vector. Yawing (1, 0, 0) by θ gives (cos θ, 0,
            // -sin θ), and atan2(-z, x) returns θ. For a steer of -15 the axle is about (0.966, 0,
            // 0.259), which gives -15 degrees.
            Assert.Equal(car.SteerAngle, Mathf.Atan2(-frontAxle.z, frontAxle.x) * Mathf.Rad2Deg, 1);
            // The rear axle must stay exactly on its local right axis. Its rotation may spin it
            // about that axis but never steer it.
            Assert.Equal(Vector3.right, rearAxle);
            Keyboard.current.SetKey(Key.A, false);

            float speed = car.ForwardSpeed;
            Hold(Key.S, 0.3f);
            // 0.3 s of S must take at least 3 off the speed without going below zero, so braking
            // does not turn into reversing here.
            Assert.InRange(car.ForwardSpeed, 0f, speed - 3f);
            Hold(Key.Space, 1f);
            // The handbrake must bring the car to a stop within one second; the comparison is to
            // one decimal.
            Assert.Equal(0f, car.ForwardSpeed, 1);
        }

        [Fact]
        public void ASlideScoresADriftSeriesThatBanksAsTheDriversBestAndTheRecordWithHisName()
        {
            NetworkPlayer host = HostDriving();
            Vehicle car = Car;
            // Speed is built first. W and A are then kept down while Space is held for 0.6 s to
            // break the rear loose. Throttle and steering stay on for 180 more frames.
            Hold(Key.W, 1.3f);
            Keyboard.current.SetKey(Key.W, true);
            Keyboard.current.SetKey(Key.A, true);
            Hold(Key.Space, 0.6f);
            int points = 0;
            bool squeal = false;
            for (int i = 0; i < 180; i++)
            {
                Frames(1);
                // The peak is tracked over the frames because the points read back to 0 once the
                // series is banked.
                points = Mathf.Max(points, car.DriftPoints);
                squeal |= car.DriftSoundActive;
            }
            Keyboard.current.SetKey(Key.W, false);
            Keyboard.current.SetKey(Key.A, false);
            Assert.True(points > 20);
            Assert.True(squeal);

            // 2.5 s with no slide ends the series. The points read 0, and the personal best lands
            // between the observed peak and 20 above it. The record equals that best and carries
            // the host's name.
            Seconds(2.5f);
            Assert.Equal(0, car.DriftPoints);
            Assert.InRange(car.DriftPersonalBest, points, points + 20);
            Assert.Equal(car.DriftPersonalBest, car.DriftRecord);
            Assert.Equal(host.PlayerName, car.DriftLeader);
            // The score label shows 0 and 1 first, then the record twice and the leader's name.
            Assert.Equal(Loc.T("vehicle.drift.score", 0, 1, car.DriftRecord, car.DriftRecord, host.PlayerName), Label("DriftScore"));
        }

        [Fact]
        public void TheRearDoorsOpenAndCloseByTheirHandles_ClosingIntoSomeoneIsRefused()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out _);
            VehicleDoors doors = Car.GetComponent<VehicleDoors>();
            // Handle and pivot 2 belong to the door the prompt names as rear left.
            Transform handle = Find("DoorHandle 2").transform, pivot = Find("Door 2").transform;
            PlaceAt(host, Beside(-2.8f, 0.9f, -0.6f));
            LookAt(host, handle.position);
            Assert.Equal(Loc.T("vehicle.door.open", Loc.T("vehicle.door.rear_left")), Part<Interactor>(host).Current.Prompt);

            Press(Key.E);
            Assert.True(doors.IsOpen(2));
            Seconds(0.6f);
            // Within 0.6 s the door pivot swings to a 70 degree yaw, and it swings back to 0 after
            // closing.
            Assert.Equal(70f, pivot.localEulerAngles.y, 1);
            LookAt(host, handle.position);
            Assert.Equal(Loc.T("vehicle.door.close", Loc.T("vehicle.door.rear_left")), Part<Interactor>(host).Current.Prompt);
            Press(Key.E);
            Assert.False(doors.IsOpen(2));
            Seconds(0.6f);
            Assert.Equal(0f, pivot.localEulerAngles.y, 1);

            LookAt(host, handle.position);
            Press(Key.E);
            Seconds(0.6f);
            // The door is reopened, and the guest is placed inside its swing. Closing is then
            // refused: the door stays open and the prompt switches to the blocked text.
            PlaceAt(guest, Beside(-1.4f, 0.9f, -0.9f));
            LookAt(host, handle.position);
            Press(Key.E);
            Assert.True(doors.IsOpen(2));
            Assert.Equal(Loc.T("vehicle.door.blocked"), Part<Interactor>(host).Current.Prompt);
        }

        [Fact]
        public void TheRadioTogglesHonksAndTunesTheStationsForItsOccupantsOnly()
        {
            HostDriving();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            CarRadio radio = Car.GetComponent<CarRadio>();
            AudioSource music = Find("Radio").GetComponent<AudioSource>(), horn = Find("Horn").GetComponent<AudioSource>();
            AudioSource cinema = Find("CinemaGameplay").GetComponent<AudioSource>(), stadium = Find("Speakers").GetComponent<AudioSource>();
            // A guest who is not in the car cannot switch the radio on; the radio answers its
            // occupants only.
            using (RpcCaller.SpeakFor(connection)) radio.RequestToggle();
            Assert.False(radio.IsPlaying);

            Press(Key.R);
            Assert.True(radio.IsPlaying);
            Assert.True(music.isPlaying);
            Assert.Equal("PrioraBeat", music.clip.name);
            Press(Key.H);
            // A second H straight after the first is ignored. Another H after 0.8 s is counted, so
            // there is a pause between honks somewhere under 0.8 s.
            Press(Key.H);
            Assert.Equal(1, radio.HornCount);
            Assert.Equal("PrioraHorn", horn.LastOneShot.name);
            Seconds(0.8f);
            Press(Key.H);
            Assert.Equal(2, radio.HornCount);

            Press(Key.F);
            Assert.Equal(Loc.T("place.cinema") + ": " + Loc.T("radio.noair"), radio.WaveLabel);
            Assert.False(music.isPlaying);
            // Each F steps to the next wave. On the first one the car's own music stops and the
            // cinema source gets spatialBlend 0, which makes a Unity AudioSource play as 2D.
            Assert.Equal(0f, cinema.spatialBlend);
            Press(Key.F);
            // Leaving a wave returns its source to fully 3D (1). The stadium source is at 0 on the
            // following wave.
            Assert.Equal(1f, cinema.spatialBlend);
            Assert.Equal(0f, stadium.spatialBlend);
            using (RpcCaller.SpeakFor(connection)) radio.RequestNextWave();
            Assert.Equal(2, radio.Wave);
            Press(Key.F);
            // The next F comes back to the car's own music, so the waves cycle. The stadium source
            // is restored to 3D and the music plays again.
            Assert.Equal(Loc.T("radio.own"), radio.WaveLabel);
            Assert.Equal(1f, stadium.spatialBlend);
            Assert.True(music.isPlaying);
            Press(Key.R);
            Assert.Equal(Loc.T("radio.off"), radio.WaveLabel);
        }

        [Fact]
        public void TheEngineSoundFollowsTheSpeedFromIdleUpThroughTheFirstGearAndTheShift()
        {
            HostDriving();
            Vehicle car = Car;
            Transform engine = car.transform;
            Frames(2);
            car.GetComponent<EngineSound>().LayerVolumes(out float idle, out float mid, out float high);
            // Two frames after entering at rest, only the idle layer has volume, and the idle
            // source is playing.
            Assert.True(idle > 0f && mid == 0f && high == 0f);
            Assert.True(engine.Find("EngineIdle").GetComponent<AudioSource>().isPlaying);

            Keyboard.current.SetKey(Key.W, true);
            Seconds(0.5f);
            Assert.True(car.FirstGearSoundActive);
            Assert.True(engine.Find("FirstGear").GetComponent<AudioSource>().isPlaying);
            // Half a second of throttle brings in the first gear sound, and no shift has happened
            // yet.
            Assert.Equal(0u, car.GearShiftSequence);
            uint shifts = 0;
            bool shiftHeard = false;
            for (int i = 0; i < 150; i++)
            {
                Frames(1);
                // A shift counts as heard only if the ShiftUp source is playing on the very frame
                // the shift counter rises.
                shiftHeard |= car.GearShiftSequence > shifts && engine.Find("ShiftUp").GetComponent<AudioSource>().isPlaying;
                shifts = car.GearShiftSequence;
            }
            Seconds(0.5f);
            Keyboard.current.SetKey(Key.W, false);
            // After the run there has been exactly one upshift, and the first gear sound is off.
            // The engine speed trails the forward speed by at most 1 and leads it by at most 0.1.
            // The idle layer is silent and the high layer is audible.
            Assert.Equal(1u, car.GearShiftSequence);
            Assert.True(shiftHeard);
            Assert.False(car.FirstGearSoundActive);
            Assert.InRange(car._engineSpeed.Value, car.ForwardSpeed - 1f, car.ForwardSpeed + 0.1f);
            car.GetComponent<EngineSound>().LayerVolumes(out idle, out mid, out high);
            Assert.True(idle == 0f && high > 0f);
        }

        [Fact]
        public void TheSeatHudShowsTheCarsNameTheHelpTheSpeedAndTheRadioBanner_AndLeavingHidesIt()
        {
            HostDriving();
            VehicleHud hud = Car.GetComponent<VehicleHud>();
            Frames(1);
            // Just after entering, the car's name label shows and the help joins the driver and
            // radio hints with " · ". The speed reads 0 inside an enlarged size tag, and the radio
            // banner is hidden.
            Assert.Equal("Приора", Label("VehicleName"));
            Assert.Equal(UiHint.AsList(Loc.T("vehicle.hud.driver_help") + " · " + Loc.T("vehicle.hud.radio_help")), hud.Help.Text);
            Assert.Equal(Loc.T("vehicle.hud.speed", "<size=160%>0</size>"), hud.SpeedText);
            Assert.Null(Label("RadioStation"));

            Hold(Key.W, 1f);
            // Speed is shown as metres per second times 3.6, rounded. For example, 8 m/s gives
            // 28.8, shown as 29.
            Assert.Equal(Loc.T("vehicle.hud.speed", "<size=160%>" + Mathf.RoundToInt(Car.ForwardSpeed * 3.6f) + "</size>"), hud.SpeedText);
            Press(Key.R);
            Assert.Equal(Loc.T("radio.own"), Label("RadioStation"));
            // Both the name label and the radio banner hide on their own within 3 s.
            Seconds(3f);
            Assert.Null(Label("VehicleName"));
            Assert.Null(Label("RadioStation"));

            Hold(Key.Space, 1.5f);
            Press(Key.E);
            Assert.False(hud.IsShown);
            // After the car is braked and the driver leaves, the HUD is hidden and its speed text
            // is emptied.
            Assert.Equal(string.Empty, hud.SpeedText);
        }

        [Fact]
        public void TheMechanicBringsTheCarNearACallerOnFoot_NotWhileItIsTakenOrTheCallerSits()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            var mechanic = (VehicleMechanic)ServiceLocator.Get<IMechanicService>();
            // The mechanic service found through the locator is the car's own component.
            Assert.Same(Car.GetComponent<VehicleMechanic>(), mechanic);

            LookAt(host, Find("Seat 1").transform.position);
            // The host takes a passenger seat first, and a call from there is answered with the
            // on-foot status. E then gets him out.
            Press(Key.E);
            mechanic.RequestCar();
            Assert.Equal("phone.mechanic.onfoot", mechanic.StatusKey);
            Press(Key.E);
            Seconds(1f);

            mechanic.RequestCar();
            Assert.Equal("phone.mechanic.delivered", mechanic.StatusKey);
            // A delivery starts a 20 s cooldown and puts the car 7 to 33 units from the caller.
            // Thirty frames later the car rests at ground height.
            Assert.Equal(20f, mechanic.CooldownRemaining, 1);
            float distance = Vector3.Distance(host.transform.position, Car.transform.position);
            Assert.InRange(distance, 7f, 33f);
            Frames(30);
            Assert.InRange(Car.transform.position.y, -0.05f, 0.1f);
            mechanic.RequestCar();
            // A call during the cooldown leaves nothing pending.
            Assert.False(mechanic.IsPending);
            Seconds(1.1f);
            Rpc(mechanic, "DeliverRpc");
            Assert.Equal("phone.mechanic.cooldown", mechanic.StatusKey);
            // A direct DeliverRpc after 1.1 s is answered with the cooldown status, and between 17
            // and 19 s remain of the 20.
            Assert.InRange(mechanic.CooldownRemaining, 17f, 19f);

            GetIn(guest, connection, Beside(2.3f, 0.9f, 0f));
            using (RpcCaller.SpeakFor(connection)) Rpc(mechanic, "DeliverRpc");
            // While a guest sits in the car, his DeliverRpc is refused. The occupied status goes
            // back to his connection as the second argument of its latest target RPC.
            Assert.Equal("phone.mechanic.occupied", connection.TargetRpcs.Last().Args[1]);
        }

        [Fact]
        public void WaterRescueReturnsASunkenCarAndAPlayerToWhereTheyLastStoodDry()
        {
            NetworkPlayer host = HostWithPlayer();
            Vehicle car = Car;
            // Half a second on dry ground lets the car and the host register where they last
            // stood.
            Seconds(0.5f);
            Vector3 parked = car.transform.position, stood = host.transform.position;

            // x 60 and y -3 lie inside the river box used by the WaterRescueMath test. Within 0.3
            // s both the car and the host are back at their dry x and z, with the car's yaw reset
            // to 0. Two log lines carry the rescue prefix.
            car.ServerResetTo(new Vector3(60f, -3f, 0f), Quaternion.Euler(0f, 45f, 0f));
            PlaceAt(host, new Vector3(58f, -3f, 20f));
            Seconds(0.3f);
            Assert.Equal(parked.x, car.transform.position.x, 2);
            Assert.Equal(parked.z, car.transform.position.z, 2);
            Assert.Equal(0f, car.transform.eulerAngles.y, 1);
            Assert.Equal(stood.x, host.transform.position.x, 2);
            Assert.Equal(stood.z, host.transform.position.z, 2);
            Assert.Equal(2, Log.Count(l => l.StartsWith("[WaterRescue]")));
        }

        [Fact]
        public void ACarRunningIntoAPedestrianKnocksHimDown()
        {
            NetworkPlayer host = HostWithPlayer();
            Vehicle car = Car;
            PlaceAt(host, Beside(0f, 0.9f, 14f));
            // These test overrides give the car full throttle with the handbrake off and no
            // driver. In 2.5 s it covers the 14 units to the host and must leave him ragdolled.
            car.HandbrakeOverrideForTests = false;
            car.DriveOverrideForTests = new Vector2(0f, 1f);
            Seconds(2.5f);
            Assert.True(Part<RagdollController>(host).IsRagdolled);
            Assert.Contains(Log, l => l.StartsWith("[Vehicle] Priora: сбил"));
        }
    }

    /// <summary>The server's rules for the car, its doors, the mechanic and flip recovery, in the world.</summary>
    public class VehicleServerRuleTests : VehicleTest
    {
        /// <summary>
        /// From 7 units away no seat is given. From reach the guest gets seat 1, and a second
        /// request while seated takes no other seat, so every other seat still reads -1.
        /// </summary>
        [Fact]
        public void EntryNeedsReach_ASeatedPlayerTakesNoSecondSeat_AndAnExitPoseFarFromTheCarIsNotTaken()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            Vehicle car = Car;
            GetIn(guest, connection, Beside(7f, 0.9f, 0f));
            Assert.Equal(Vehicle.NoOne, car.OccupantOf(1));

            GetIn(guest, connection, Beside(2.3f, 0.9f, 0f));
            using (RpcCaller.SpeakFor(connection)) car.Interact(new InteractionContext(guest.gameObject, car.transform.position));
            Assert.Equal(new[] { -1, connection.ClientId, -1, -1 }, Enumerable.Range(0, 4).Select(car.OccupantOf));

            PlaceAt(host, Beside(-2.3f, 0.9f, 0f));
            LookAt(host, Find("DoorHandle 0").transform.position);
            Press(Key.E);
            Seconds(1f);
            Vector3 parked = car.transform.position;
            // Sent as the exit: a pose 50 units ahead, a 90 degree yaw, and a velocity of 500
            // forward. The server keeps the car's position but takes the yaw, and limits the speed
            // to twice MaxSpeed.
            Rpc(car, "ServerExitRpc", parked + Vector3.forward * 50f, Quaternion.Euler(0f, 90f, 0f), Vector3.forward * 500f, Vector3.zero);
            Assert.Equal(parked, car.transform.position);
            Assert.Equal(90f, car.transform.eulerAngles.y, 1);
            Assert.Equal(car.Config.MaxSpeed * 2f, car.GetComponent<Rigidbody>().linearVelocity.magnitude, 2);
        }

        [Fact]
        public void ADriverWhoLeavesTheGameFreesHisSeatAndHandsTheCarBackToTheServer()
        {
            HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            Vehicle car = Car;
            GetIn(guest, connection, Beside(-2.3f, 0.9f, 0f));
            Assert.Equal(connection.ClientId, car.OccupantOf(0));
            Assert.Equal(connection.ClientId, car.Owner.ClientId);
            // A guest in the driver's seat becomes the car's owner, so the host has no authority
            // over it.
            Assert.False(car.HasAuthority);

            connection.Disconnect(true);
            // Once the guest disconnects and two frames pass, seat 0 is free, the car has no owner
            // and the host holds authority again.
            Frames(2);
            Assert.Equal(Vehicle.NoOne, car.OccupantOf(0));
            Assert.True(car.HasAuthority);

            Assert.False(car.Owner.IsValid);
        }

        [Fact]
        public void ADoorTakesOneToggleInItsCooldownAndNoneFromBeyondReach()
        {
            HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            VehicleDoors doors = Car.GetComponent<VehicleDoors>();
            PlaceAt(guest, Beside(-6f, 0.9f, -0.6f));
            // A toggle from 6 units away is ignored.
            using (RpcCaller.SpeakFor(connection)) doors.RequestToggle(3);
            Assert.False(doors.IsOpen(3));

            PlaceAt(guest, Beside(2.6f, 0.9f, -0.6f));
            using (RpcCaller.SpeakFor(connection)) doors.RequestToggle(3);
            // Two toggles in a row from reach open the door only once. After 0.5 s the next toggle
            // closes it.
            using (RpcCaller.SpeakFor(connection)) doors.RequestToggle(3);
            Assert.True(doors.IsOpen(3));
            Seconds(0.5f);
            using (RpcCaller.SpeakFor(connection)) doors.RequestToggle(3);
            Assert.False(doors.IsOpen(3));
        }

        [Fact]
        public void TheMechanicFindsNoSpaceOffTheNamedGroundAndAsksForAPauseBetweenCalls()
        {
            NetworkPlayer host = HostWithPlayer();
            var mechanic = (VehicleMechanic)ServiceLocator.Get<IMechanicService>();
            Vector3 parked = Car.transform.position;
            PlaceAt(host, new Vector3(-40f, 0.9f, -130f));
            mechanic.RequestCar();
            // Far off the accepted ground the call reports no space and leaves the car where it
            // was. An immediate second call is told to retry.
            Assert.Equal("phone.mechanic.no_space", mechanic.StatusKey);
            Assert.Equal(parked.z, Car.transform.position.z, 2);
            mechanic.RequestCar();
            Assert.Equal("phone.mechanic.retry", mechanic.StatusKey);
            // No delivery spot is found from a point 30 units up.
            Assert.False(mechanic.TryFindDelivery(new Vector3(0f, 30f, -60f), Vector3.forward, out _, out _));
        }

        [Fact]
        public void ACarLeftOnItsSideStandsBackOnItsWheels()
        {
            HostWithPlayer();
            Vehicle car = Car;
            Transform body = car.transform;
            // The car is set 1 unit up and rolled 90 degrees, with a 30 degree yaw. It must still
            // lie on its side after 2 s and be upright 1.5 s later with the yaw kept. After 2 s
            // more it has settled at ground height.
            car.ServerResetTo(body.position + Vector3.up, Quaternion.Euler(0f, 30f, 90f));
            Seconds(2f);
            Assert.True(Vector3.Dot(body.up, Vector3.up) < 0.3f);
            Seconds(1.5f);
            Assert.Equal(30f, body.eulerAngles.y, 1);
            Assert.True(Vector3.Dot(body.up, Vector3.up) > 0.99f);
            Seconds(2f);
            Assert.InRange(body.position.y, -0.05f, 0.1f);
        }
    }

    public class VehicleRuleTests : PlayerTest
    {
        /// <summary>
        /// Each access creates a fresh instance, so every test starts from the default values and
        /// no test sees another's changes.
        /// </summary>
        static VehicleConfig Config => ScriptableObject.CreateInstance<VehicleConfig>();

        [Fact]
        public void TheTyresHoldUpToTheirGripDriveFadesAtTopSpeedAndBrakingNeverReverses()
        {
            VehicleConfig config = Config;
            Assert.Equal(-4.5f, CarMath.LateralAcceleration(0.5f, 11f, 9f), 3);
            // The first result fits -0.5 × 9 = -4.5, inside the grip of 11. The second is held at
            // exactly 11, so the correction never exceeds the grip.
            Assert.Equal(11f, CarMath.LateralAcceleration(-5f, 11f, 9f), 3);
            Assert.Equal(config.RearGrip * config.HandbrakeGripFactor, CarMath.RearGrip(0f, true, config), 3);
            Assert.True(CarMath.RearGrip(config.Acceleration, false, config) < config.RearGrip);
            Assert.Equal(0f, CarMath.DriveAcceleration(config.MaxSpeed, 1f, config));
            // Reverse input while rolling forward at 3 gives no drive, only the full braking
            // value. From standstill the same input drives backwards.
            Assert.Equal(0f, CarMath.DriveAcceleration(3f, -1f, config));
            Assert.Equal(-config.Braking, CarMath.BrakeAcceleration(3f, -1f, false, config, 0.02f));
            Assert.True(CarMath.DriveAcceleration(0f, -1f, config) < 0f);
            // At 0.1 with a step of 0.02, the handbrake gives -5 = -0.1 / 0.02, just enough to
            // stop in one step without reversing. Coasting at 5 gives only the rolling drag.
            Assert.Equal(-5f, CarMath.BrakeAcceleration(0.1f, 0f, true, config, 0.02f), 3);
            Assert.Equal(-config.RollingDrag, CarMath.BrakeAcceleration(5f, 0f, false, config, 0.02f));
            Assert.Equal(config.SteerAngleLow, CarMath.SteerAngle(0f, 1f, config));
            // The steer limit is the low angle at standstill and the high angle at MaxSpeed, with
            // the input's sign.
            Assert.Equal(-config.SteerAngleHigh, CarMath.SteerAngle(config.MaxSpeed, -1f, config));
            Assert.Equal(0f, CarMath.SpringForce(0.1f, -100f, config));
        }

        [Fact]
        public void ADriftSeriesGrowsItsMultiplierBridgesShortBreaksAndBanksItsBest()
        {
            VehicleConfig config = Config;
            var series = new DriftSeries();
            // 82 ticks of 0.1 with 10 and 30 and the flag true raise the multiplier to 3.
            for (int i = 0; i < 82; i++) series.Tick(10f, 30f, true, 0.1f, config);
            Assert.Equal(3, series.Multiplier);
            float points = series.Points;
            Assert.True(points > 0f);
            series.Tick(10f, 5f, true, 1f, config);
            series.Tick(10f, 30f, false, 0.4f, config);
            // A tick with 5 as the second value, then a 0.4 tick with the flag false, leave the
            // points and the best unchanged. The series survives a short break.
            Assert.Equal(points, series.Points);
            Assert.Equal(0, series.Best);
            // A tick with the first value at 2 ends the series. The best becomes the floor of the
            // points, and the points reset.
            series.Tick(2f, 30f, true, 0.2f, config);
            Assert.Equal(Mathf.FloorToInt(points), series.Best);
            Assert.Equal(0f, series.Points);

            series.Tick(10f, 30f, true, 1f, config);
            // A NaN first value also ends the series without harm: the points reset, and the
            // banked value equals the best.
            series.Tick(float.NaN, 30f, true, 0.1f, config);
            Assert.Equal(0f, series.Points);
            Assert.Equal(series.Best, series.Banked);
        }

        [Fact]
        public void TheEngineLayersCrossFadeByRevsTheFirstGearNeedsALaunchAndTheEngineStopsWhenStill()
        {
            EngineSoundRules.LayerVolumes(850f, 850f, 2200f, 4200f, out float idle, out float mid, out float high);
            Assert.Equal((1f, 0f, 0f), (idle, mid, high));
            EngineSoundRules.LayerVolumes(2200f, 850f, 2200f, 4200f, out idle, out mid, out high);
            Assert.Equal((0f, 1f, 0f), (idle, mid, high));
            EngineSoundRules.LayerVolumes(2700f, 850f, 2200f, 4200f, out idle, out mid, out high);
            // At 850 only idle sounds, and at 2200 only mid. At 2700 mid and high are even at 0.5
            // each.
            Assert.Equal((0f, 0.5f, 0.5f), (idle, mid, high));
            Assert.Equal(4200f, EngineSoundRules.RpmForSpeed(40f, 26f, 850f, 4200f));
            // Speeds above 26 are held at the 4200 ceiling, and negative speeds at the 850 floor.
            Assert.Equal(850f, EngineSoundRules.RpmForSpeed(-5f, 26f, 850f, 4200f));

            Assert.False(EngineSoundRules.FirstGearActive(5f, 2f, true, true, false, false, 12f, 0.5f));
            // The two calls differ only in the sixth flag, which alone switches the first gear
            // sound on. A first value of 12, equal to the seventh, keeps it off even with the
            // fifth flag set.
            Assert.True(EngineSoundRules.FirstGearActive(5f, 2f, true, true, false, true, 12f, 0.5f));
            Assert.True(EngineSoundRules.FirstGearActive(5f, -0.4f, true, true, true, false, 12f, 0.5f));
            Assert.False(EngineSoundRules.FirstGearActive(12f, 2f, true, true, true, false, 12f, 0.5f));
            Assert.True(EngineSoundRules.ShouldShiftUp(true, 12f, 1f, true, true, 12f));
            Assert.False(EngineSoundRules.ShouldShiftUp(false, 12f, 1f, true, true, 12f));
            Assert.True(EngineSoundRules.EngineAudible(true, 0f, 4.9f, 5f));
            // Audible at 4.9 against 5 but not at 5 itself, so the limit is strict. A limit of 0
            // still allows 100.
            Assert.False(EngineSoundRules.EngineAudible(true, 0f, 5f, 5f));
            Assert.True(EngineSoundRules.EngineAudible(true, 0f, 100f, 0f));
        }

        [Fact]
        public void TheRiverIsItsPlanBoxBelowTheSurface_AShoreIsDryOnlyPastTheInset()
        {
            Vector2 min = new(54f, -150f), max = new(66f, 150f);
            // The box spans x 54 to 66 and z -150 to 150. z 151 and y 1 fall outside. y -0.2 also
            // does not count, which fits needing to be below -0.1 minus 0.3.
            Assert.True(WaterRescueMath.IsInWater(new Vector3(60f, -2f, 100f), min, max, -0.1f, 0.3f));
            Assert.False(WaterRescueMath.IsInWater(new Vector3(60f, -2f, 151f), min, max, -0.1f, 0.3f));
            Assert.False(WaterRescueMath.IsInWater(new Vector3(60f, 1f, 0f), min, max, -0.1f, 0.3f));
            Assert.False(WaterRescueMath.IsInWater(new Vector3(60f, -0.2f, 0f), min, max, -0.1f, 0.3f));
            Assert.False(WaterRescueMath.IsDryShore(new Vector3(53f, 0f, 0f), min, max, 2f));
            // x 53 is 1 outside the box, within the 2 unit inset, so it is not dry. x 51 is 3
            // outside, so it is.
            Assert.True(WaterRescueMath.IsDryShore(new Vector3(51f, 0f, 0f), min, max, 2f));
        }
    }
}
