using FishNet.Object;
using MineRex.Vehicles;
using UnityEngine;

namespace MineRex.Host
{
    /// <summary>
    /// The car in "WorldNew": the road ("Roads", its top 2 cm over the land) from the spawn's ground
    /// south to the car park, the Priora parked there on a scene NetworkObject (Vehicle with its
    /// body, seats, exits and suspension points, the doors with their handles, the wheels, the radio,
    /// the seat HUD and the mechanic who brings it to a caller; Vehicle adds its engine sound), and
    /// the water rescue over the river (x 54..66, its surface the river's top) with a dry point on
    /// its west bank.
    /// </summary>
    public static partial class Scenes
    {
        /// <summary>Where the Priora stands: on the road south of the spawn, facing north.</summary>
        public static readonly Vector3 PrioraParking = new(0f, 0.02f, -60f);

        static partial void Vehicles()
        {
            Transform roads = new GameObject("Roads").transform;
            Shape(PrimitiveType.Cube, "Road", roads, new Vector3(0f, -0.04f, -60f), new Vector3(10f, 0.12f, 84f), solid: true);
            // The autotest's ride (-autotest-vehicle) sets the car at (-35, 0.5, 205) heading east
            // and drives it 15 s: its straight, level with the land and the Naadym field.
            Shape(PrimitiveType.Cube, "RideRoad", roads, new Vector3(137.5f, -0.5f, 205f), new Vector3(365f, 1f, 20f), solid: true);
            Priora(PrioraParking);

            var shore = new GameObject("RiverShore");
            shore.transform.position = new Vector3(48f, StandingCentre, 0f);
            new GameObject("WaterRescue").AddComponent<WaterRescue>().Configure(new Vector2(54f, -150f), new Vector2(66f, 150f), -0.1f, shore.transform);
        }

        /// <summary>
        /// The car: its hull on the root, four seats (driver, front passenger, two behind) with the
        /// exits beside them, the suspension points at the hull's lower corners, four doors hinged
        /// at their front edge with a handle each (the front two seat their user), the wheels' pivots.
        /// </summary>
        static void Priora(Vector3 at)
        {
            var car = new GameObject("Priora");
            car.transform.position = at;
            car.AddComponent<NetworkObject>();
            Rigidbody body = car.AddComponent<Rigidbody>();
            body.mass = 1100f;
            BoxCollider hull = car.AddComponent<BoxCollider>();
            hull.center = new Vector3(0f, 0.75f, 0f);
            hull.size = new Vector3(1.7f, 1.2f, 4.2f);

            var config = Config<VehicleConfig>();
            // The Priora's asset scores drift series; the rest are the asset's defaults.
            Serialize(config, "_driftEnabled", true);
            Vehicle vehicle = car.AddComponent<Vehicle>();
            Serialize(vehicle, "_config", config);
            var seats = new Transform[4];
            var exits = new Transform[4];
            for (int i = 0; i < seats.Length; i++)
            {
                var seat = new Vector3(i % 2 == 0 ? -0.38f : 0.38f, 0.45f, i < 2 ? 0.1f : -0.8f);
                seats[i] = Child("Seat " + i, car.transform, seat);
                exits[i] = Child("Exit " + i, car.transform, new Vector3(seat.x * 4.2f, 0f, seat.z));
            }
            Serialize(vehicle, "_seats", seats);
            Serialize(vehicle, "_exits", exits);

            string[] corners = { "FL", "FR", "RL", "RR" };
            var wheels = new Transform[4];
            var pivots = new Transform[4];
            for (int i = 0; i < wheels.Length; i++)
            {
                var corner = new Vector3(i % 2 == 0 ? -0.75f : 0.75f, 0.35f, i < 2 ? 1.3f : -1.3f);
                wheels[i] = Child("WheelPoint " + corners[i], car.transform, corner);
                pivots[i] = Child("Wheel " + corners[i], car.transform, corner - new Vector3(0f, 0.05f, 0f));
                Shape(PrimitiveType.Cylinder, "Tyre", pivots[i], Vector3.zero, new Vector3(0.6f, 0.1f, 0.6f), solid: false).transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            Serialize(vehicle, "_wheels", wheels);
            car.AddComponent<VehicleWheelVisuals>().Configure(pivots, new[] { true, true, false, false }, new[] { 0.3f, 0.3f, 0.3f, 0.3f });

            VehicleDoors doors = car.AddComponent<VehicleDoors>();
            string[] doorKeys = { "vehicle.door.driver", "vehicle.door.passenger", "vehicle.door.rear_left", "vehicle.door.rear_right" };
            var leaves = new VehicleDoors.Leaf[doorKeys.Length];
            for (int i = 0; i < leaves.Length; i++)
            {
                float side = i % 2 == 0 ? -1f : 1f;
                Transform pivot = Child("Door " + i, car.transform, new Vector3(side * 0.87f, 0.75f, i < 2 ? 0.85f : -0.2f));
                BoxCollider leaf = pivot.gameObject.AddComponent<BoxCollider>();
                leaf.center = new Vector3(0f, 0f, -0.5f);
                leaf.size = new Vector3(0.06f, 0.8f, 1f);
                // Each door swings out on its own side.
                leaves[i] = new VehicleDoors.Leaf(pivot, leaf, -side * 70f, doorKeys[i]);
                // The handle at the door's back edge, standing out from it.
                Shape(PrimitiveType.Cube, "DoorHandle " + i, pivot, new Vector3(side * 0.07f, 0.1f, -1f), new Vector3(0.06f, 0.06f, 0.2f), solid: true)
                    .AddComponent<VehicleDoorHandle>().Configure(doors, i);
            }
            doors.Configure(Config<VehicleDoorsConfig>(), leaves);

            car.AddComponent<CarRadio>().Configure(vehicle, Child("Radio", car.transform, new Vector3(0f, 0.9f, 0.9f)).gameObject.AddComponent<AudioSource>(),
                Child("Horn", car.transform, new Vector3(0f, 0.5f, 2f)).gameObject.AddComponent<AudioSource>());
            car.AddComponent<VehicleHud>().Configure(vehicle);
            car.AddComponent<VehicleMechanic>().Configure(Config<MechanicConfig>());
        }
    }
}
