using MineRex.Activities;
using MineRex.Activities.Delivery;
using MineRex.Interaction;
using MineRex.Vehicles;
using UnityEngine;

namespace MineRex.Host
{
    public static partial class Scenes
    {
        /// <summary>The delivery depot on the south of the hub, north of its road.</summary>
        public static readonly Vector3 DeliveryDepot = new(40f, 0f, -115f);

        /// <summary>Where the van stands at a run's start: on the delivery road, facing west.</summary>
        public static readonly Vector3 DeliveryVanStart = new(40f, 0.02f, -140f);

        /// <summary>
        /// Delivery: the station at the depot (runner, sign-up zone, ready button, board), six
        /// crates on the depot's ground, the road west along the hub's south edge that turns north
        /// onto the car's road, and the three routes along it (short, medium, long), each with
        /// its gates and the receiver's yard at its end; the van is the Priora, which each run
        /// brings to the road's start.
        /// </summary>
        static partial void Delivery()
        {
            var depot = new GameObject("DeliveryDepot").transform;
            depot.position = DeliveryDepot;
            var delivery = Station<DeliveryActivity>("Delivery", depot, Vector3.zero, "Доставка",
                "Погрузи коробки в машину (F — из рук, K — закрепить или выгрузить), довези по маршруту и выгрузи у получателя", 1, 300f,
                new[] { new Vector3(2f, StandingCentre, -11f), new Vector3(4f, StandingCentre, -11f), new Vector3(2f, StandingCentre, -13f), new Vector3(4f, StandingCentre, -13f) },
                out ActivityRunner runner);

            var breakable = Config<BreakableConfig>();
            var crates = new NetworkedPhysicsProp[6];
            var starts = new Transform[crates.Length];
            for (int i = 0; i < crates.Length; i++)
            {
                starts[i] = Child("CrateStart" + i, depot, new Vector3(5f + 1.5f * (i % 3), 0.25f, -14f + 2f * (i / 3)));
                GameObject crate = Prop("DeliveryCrate" + i, starts[i].position, new Vector3(0.5f, 0.5f, 0.5f), 10f, 1);
                crate.GetComponent<GrabbableProp>().VehicleCargo = true;
                Serialize(crate.AddComponent<BreakableProp>(), "_config", breakable);
                crates[i] = crate.GetComponent<NetworkedPhysicsProp>();
            }

            // The road: west along z -140, then north at x 0 onto the car's road up to the spawn.
            Vector3[] road = { DeliveryVanStart, new(0f, 0.02f, -140f), new(0f, 0.02f, -100f), new(0f, 0.02f, -20f) };
            var roads = new GameObject("Roads").transform;
            Shape(PrimitiveType.Cube, "DeliveryRoad", roads, new Vector3(20f, -0.04f, -140f), new Vector3(50f, 0.12f, 10f), solid: true);
            Shape(PrimitiveType.Cube, "DeliveryRoadNorth", roads, new Vector3(0f, -0.04f, -118.5f), new Vector3(10f, 0.12f, 33f), solid: true);

            Vehicle van = GameObject.Find("Priora").GetComponent<Vehicle>();
            Transform vanStart = Child("DeliveryVanStart", depot, DeliveryVanStart - DeliveryDepot);
            vanStart.rotation = Quaternion.Euler(0f, -90f, 0f);
            var routes = new DeliveryLocation[3];
            for (int level = 0; level < routes.Length; level++)
                routes[level] = Route(level, depot, van, vanStart, crates, starts, road, level + 2);

            Serialize(delivery, "_config", Config<DeliveryConfig>());
            Serialize(delivery, "_routes", routes);
            new GameObject("DeliveryHud").AddComponent<DeliveryHud>().Configure(delivery, runner);
        }

        /// <summary>
        /// One route: the road's first <paramref name="points"/> points, a gate about every 40 m
        /// along it (the last at its end) and the receiver's yard round its end.
        /// </summary>
        static DeliveryLocation Route(int level, Transform depot, Vehicle van, Transform vanStart, NetworkedPhysicsProp[] crates, Transform[] starts, Vector3[] road, int points)
        {
            var root = Child("DeliveryRoute" + level, depot, Vector3.zero);
            var roadPoints = new Transform[points];
            float length = 0f;
            for (int i = 0; i < points; i++)
            {
                roadPoints[i] = Child("RoadPoint" + i, root, road[i] - DeliveryDepot);
                if (i > 0) length += Vector3.Distance(road[i - 1], road[i]);
            }

            int count = Mathf.CeilToInt(length / 40f);
            var gates = new Transform[count];
            var distances = new float[count];
            for (int g = 0; g < count; g++)
            {
                distances[g] = length * (g + 1) / count;
                float along = distances[g];
                int i = 1;
                while (i < points - 1 && along > Vector3.Distance(road[i - 1], road[i])) along -= Vector3.Distance(road[i - 1], road[i++]);
                gates[g] = Child("Gate" + g, root, road[i - 1] + (road[i] - road[i - 1]).normalized * along - DeliveryDepot);
            }

            var yard = Child("Receiver", root, road[points - 1] + Vector3.up * 1.5f - DeliveryDepot).gameObject.AddComponent<BoxCollider>();
            yard.size = new Vector3(16f, 4f, 16f);
            yard.isTrigger = true;

            var location = root.gameObject.AddComponent<DeliveryLocation>();
            Serialize(location, "_van", van);
            Serialize(location, "_vanStart", vanStart);
            Serialize(location, "_cargo", crates);
            Serialize(location, "_cargoStart", starts);
            Serialize(location, "_destination", yard);
            Serialize(location, "_roadPoints", roadPoints);
            Serialize(location, "_routeGates", gates);
            Serialize(location, "_gateDistances", distances);
            Serialize(location, "_routeLength", length);
            return location;
        }
    }
}
