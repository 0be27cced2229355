using System.Linq;
using FishNet.Connection;
using FishNet.Object.Delegating;
using MineRex.Activities;
using MineRex.Activities.Delivery;
using MineRex.Core;
using MineRex.Interaction;
using MineRex.Player;
using MineRex.Vehicles;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace MineRex.Tests
{
    /// <summary>
    /// Delivery in the hosted world: the depot's station with its crates, the routes along the
    /// hub's south road and the Priora as the van, played by the host and simulated players.
    /// </summary>
    public abstract class DeliveryTest : NaadymTest
    {
        protected static DeliveryActivity Delivery => Station("Delivery").GetComponent<DeliveryActivity>();
        protected static Vehicle Van => Find("Priora").GetComponent<Vehicle>();
        protected static DeliveryHud Hud => Object.FindAnyObjectByType<DeliveryHud>();
        protected static NetworkedPhysicsProp Crate(int i) => Find("DeliveryCrate" + i).GetComponent<NetworkedPhysicsProp>();

        /// <summary>The host steps up to a crate on the ground, looks at it and takes it with E.</summary>
        protected static void Take(NetworkPlayer host, NetworkedPhysicsProp crate)
        {
            Vector3 at = crate.transform.position;
            PlaceAt(host, new Vector3(at.x, 0.9f, at.z - 1.2f));
            LookAt(host, at);
            Press(Key.E);
            Assert.Same(crate.GetComponent<GrabbableProp>(), Part<PropGrabber>(host).Held);
            // He lifts it, his view rising to the level.
            for (int step = 1; step <= 4; step++)
            {
                LookAt(host, Vector3.Lerp(at, new Vector3(at.x, 1.6f, at.z + 0.3f), step / 4f));
                Seconds(0.2f);
            }
        }

        /// <summary>A player walks to a point at 3.6 m/s, what he carries coming along.</summary>
        protected static void Carry(NetworkPlayer player, Vector3 to)
        {
            while (player.transform.position != to)
            {
                Vector3 step = to - player.transform.position;
                player.transform.position += step.magnitude > 0.06f ? step.normalized * 0.06f : step;
                Frames(1);
            }
        }

        /// <summary>A point behind the van at standing height, in its own frame.</summary>
        protected static Vector3 Behind(float distance) => Van.transform.TransformPoint(new Vector3(0f, 0.9f, -distance));

        /// <summary>The host gets in at the driver's door.</summary>
        protected static void Drive(NetworkPlayer host)
        {
            PlaceAt(host, Van.transform.TransformPoint(new Vector3(-2.3f, 0.9f, 0f)));
            LookAt(host, Find("DoorHandle 0").transform.position);
            Press(Key.E);
            Assert.Equal(0, Van.LocalSeat);
        }
    }

    public class DeliveryJobTests : DeliveryTest
    {
        [Fact]
        public void TheTeamLoadsTheCratesDrivesTheRouteAndUnloadsThemAtTheReceiverForTheScore()
        {
            NetworkPlayer host = HostWithPlayer();
            NetworkPlayer guest = Guest(out NetworkConnection connection);
            ActivityRunner runner = Play("Delivery", connection);
            DeliveryActivity delivery = Delivery;
            Vehicle van = Van;
            Assert.InRange(Vector3.Distance(Host.Scenes.DeliveryVanStart, van.transform.position), 0f, 0.05f);
            Assert.Equal(6, delivery.Total);
            Frames(1);
            Assert.StartsWith("Доставлено 0/6 · разбито 0 · в кузове 0", Hud.Text);

            // The host carries a crate to the back of the van and loads it with F.
            Take(host, Crate(0));
            Assert.Contains(Loc.T("delivery.cargo.load_hint"), Hud.Text);
            Carry(host, Behind(3f));
            Press(Key.F);
            Assert.Equal(1, delivery.SecuredCount);
            Assert.Null(Part<PropGrabber>(host).Held);
            Assert.Equal(van.transform.TransformPoint(delivery.Config.CargoSlot(0)), Crate(0).transform.position);
            Assert.Contains(Loc.T("delivery.cargo.loaded"), Hud.Text);

            // The guest's game takes one and loads it from beside the van's back.
            PlaceAt(guest, Crate(1).transform.position + new Vector3(0f, 0.65f, -1f));
            using (RpcCaller.SpeakFor(connection)) Crate(1).RequestOwnership();
            PlaceAt(guest, van.transform.TransformPoint(new Vector3(-1.5f, 0.9f, -2.5f)));
            As(connection, delivery.RequestLoadHeldCargo);
            Assert.Equal(2, delivery.SecuredCount);
            Assert.Contains(connection.TargetRpcs, r => r.Method == "TargetCargoFeedback" && (string)r.Args[1] == "delivery.cargo.loaded");
            for (int i = 2; i < 6; i++)
            {
                Take(host, Crate(i));
                Carry(host, Behind(3f));
                Press(Key.F);
            }
            Assert.Equal(6, delivery.SecuredCount);
            Assert.Equal(60f, van.ExtraLoad);

            // The host drives west along the road past the route's gates and stops at the receiver.
            Drive(host);
            Keyboard.current.SetKey(Key.W, true);
            while (van.transform.position.x > -2f) Frames(1);
            Keyboard.current.SetKey(Key.W, false);
            Keyboard.current.SetKey(Key.S, true);
            while (van.ForwardSpeed > 0.1f) Frames(1);
            Keyboard.current.SetKey(Key.S, false);
            Seconds(1f);
            Assert.True(delivery.RouteComplete);
            Assert.Equal(delivery.RouteLengthKm, delivery.RouteProgressKm, 3);
            Assert.Equal(6, Enumerable.Range(0, 6).Count(i => Crate(i).transform.position.x < 0f));
            Assert.Contains(Loc.T("delivery.cargo.unload_hint"), Hud.Text);

            // Out of the van, K unloads the cargo behind it: the receiver takes every crate.
            Press(Key.E);
            Press(Key.K);
            Seconds(0.5f);
            Assert.Equal(ActivityState.Results, runner.State);
            Assert.Equal(6, delivery.Delivered);
            Assert.InRange(delivery.TeamScore, 61, 120);
            Assert.All(runner.Ranking, e => Assert.Equal(delivery.TeamScore, e.Score));
            Assert.Equal(Loc.T("delivery.result", 6, 6, 0, delivery.TeamScore), Hud.Text);
            Assert.Empty(Errors);
        }
    }
}
