using MineRex.Activities;
using MineRex.Activities.Excavation;
using MineRex.Activities.Football;
using MineRex.Activities.Log;
using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Host
{
    public static partial class Scenes
    {
        /// <summary>The activity sites west of the spawn inside the hub, one after another along z.</summary>
        public static readonly Vector3 ExcavationSite = new(-60f, 0f, 40f), FootballSite = new(-60f, 0f, 80f), LogSite = new(-60f, 0f, 120f);

        /// <summary>
        /// The activity sites, each on its own ground with its station (runner, sign-up zone, ready
        /// button, board) and HUD: the excavation mound, the football pitch and the spinning log.
        /// </summary>
        static partial void Sites()
        {
            Excavation();
            Football();
            Log();
        }

        /// <summary>
        /// The excavation: a mound of cells over finds that wait in a vault below it, the shovel,
        /// and the museum table the finds are carried to.
        /// </summary>
        static void Excavation()
        {
            Transform site = SiteGround("ExcavationSite", ExcavationSite, new Vector3(30f, 1f, 34f));
            var excavation = Station<ExcavationActivity>("Excavation", site, Vector3.zero, "Раскопки",
                "Кистью (E) снимай грунт слой за слоем, лопатой — быстрее, но находка может разбиться; находки неси в музей", 1, 300f,
                new[] { new Vector3(-4.5f, StandingCentre, 0f), new Vector3(4.5f, StandingCentre, 0f), new Vector3(0f, StandingCentre, -3f), new Vector3(0f, StandingCentre, 3f) },
                out ActivityRunner runner);
            Transform mound = excavation.transform;

            var cells = new ExcavationCell[8];
            for (int i = 0; i < cells.Length; i++)
                cells[i] = Shape(PrimitiveType.Cube, "Cell" + i, mound, new Vector3(-2.25f + 1.5f * (i % 4), 0f, -0.75f + 1.5f * (i / 4)), new Vector3(1.4f, 1f, 1.4f), solid: true).AddComponent<ExcavationCell>();

            // The vault under the mound: each find waits on its floor at its own spot.
            Shape(PrimitiveType.Cube, "Vault", mound, new Vector3(0f, -3.5f, 0f), new Vector3(8f, 0.5f, 2f), solid: true);
            var breakable = Config<BreakableConfig>();
            var finds = new NetworkedPhysicsProp[8];
            var stash = new Transform[finds.Length];
            for (int i = 0; i < finds.Length; i++)
            {
                stash[i] = Child("Stash" + i, mound, new Vector3(-3.5f + i, -3.1f, 0f));
                GameObject find = Prop("Find" + i, stash[i].position, new Vector3(0.3f, 0.3f, 0.3f), 1.5f, 1);
                find.GetComponent<GrabbableProp>().HoldInView = true;
                Serialize(find.AddComponent<BreakableProp>(), "_config", breakable);
                find.AddComponent<ExcavationFind>().Configure("find.pottery", 10f);
                finds[i] = find.GetComponent<NetworkedPhysicsProp>();
            }

            GameObject shovel = Prop("Shovel", mound.TransformPoint(new Vector3(-3.5f, 0.1f, -3f)), new Vector3(0.2f, 0.2f, 1.2f), 2f, 1);
            shovel.GetComponent<GrabbableProp>().HoldInView = true;
            shovel.AddComponent<ExcavationShovel>().Configure(excavation);

            // The museum: a table with the trigger box over it that counts what lies there.
            Shape(PrimitiveType.Cube, "MuseumTable", mound, new Vector3(8f, 0.4f, 0f), new Vector3(3.2f, 0.8f, 1f), solid: true);
            var museum = Child("Museum", mound, new Vector3(8f, 1.4f, 0f)).gameObject.AddComponent<BoxCollider>();
            museum.size = new Vector3(3.2f, 1.2f, 1f);
            museum.isTrigger = true;

            Serialize(excavation, "_config", Config<ExcavationConfig>());
            Serialize(excavation, "_cells", cells);
            Serialize(excavation, "_finds", finds);
            Serialize(excavation, "_stash", stash);
            Serialize(excavation, "_museum", museum);
            new GameObject("ExcavationHud").AddComponent<ExcavationHud>().Configure(excavation, runner);
        }

        /// <summary>
        /// The football pitch, turned half round in the world (goals count in its own space), with
        /// a goal at each end and the ball on the centre spot; players start on their team's half.
        /// </summary>
        static void Football()
        {
            Transform site = SiteGround("FootballSite", FootballSite, new Vector3(50f, 1f, 44f));
            // Pitch-local (x, z) stands at station-local (-x, 8 - z): red (team 0, even arrivals) starts at local -x.
            var football = Station<FootballActivity>("Football", site, Vector3.zero, "Футбол",
                "Две команды, один мяч: бей (ЛКМ, держи для силы), пасуй (ПКМ), веди мяч на бегу", 2, 300f,
                new[] { new Vector3(4f, StandingCentre, 8f), new Vector3(-4f, StandingCentre, 8f), new Vector3(4f, StandingCentre, 10f), new Vector3(-4f, StandingCentre, 10f) },
                out ActivityRunner runner);
            var config = Config<FootballConfig>();
            Transform pitch = Child("Pitch", football.transform, new Vector3(0f, 0f, 8f));
            pitch.localRotation = Quaternion.Euler(0f, 180f, 0f);
            foreach (float end in new[] { -1f, 1f })
            {
                Transform goal = Child(end > 0f ? "GoalPlus" : "GoalMinus", pitch, new Vector3(end * (config.PitchHalfLength + 0.8f), 0f, 0f));
                Shape(PrimitiveType.Cube, "Net", goal, new Vector3(end * 0.8f, config.GoalHeight * 0.5f, 0f), new Vector3(0.1f, config.GoalHeight, config.GoalHalfWidth * 2f), solid: true);
                foreach (float side in new[] { -1f, 1f })
                    Shape(PrimitiveType.Cube, "Side", goal, new Vector3(0f, config.GoalHeight * 0.5f, side * (config.GoalHalfWidth + 0.05f)), new Vector3(1.6f, config.GoalHeight, 0.1f), solid: true);
            }

            GameObject ball = Shape(PrimitiveType.Sphere, "Ball", pitch, new Vector3(0f, 0.47f, 0f), Vector3.one * 0.7f, solid: true);
            ball.AddComponent<Rigidbody>().mass = 0.43f;
            // The ball rolls: the grass barely holds it back.
            ball.GetComponent<Collider>().sharedMaterial = new PhysicsMaterial("Ball") { dynamicFriction = 0.05f, staticFriction = 0.05f, frictionCombine = PhysicsMaterialCombine.Minimum };
            football.Configure(config, pitch, ball.GetComponent<Rigidbody>());
            new GameObject("FootballHud").AddComponent<FootballHud>().Configure(football, runner);
        }

        /// <summary>
        /// The log: a raised platform with the rotor over its middle, the rotor's look for each
        /// difficulty (one, two or three axes, Axis_0..Axis_2) and the host's difficulty button.
        /// </summary>
        static void Log()
        {
            Transform site = SiteGround("LogSite", LogSite, new Vector3(30f, 1f, 30f));
            const float top = 2f, radius = 6f;
            var log = Station<LogActivity>("Log", site, Vector3.zero, "Бревно",
                "Бревно крутится над помостом: перепрыгни, пригнись, не упади — побеждает продержавшийся дольше всех", 1, 180f,
                new[] { new Vector3(-3f, top + StandingCentre, 0f), new Vector3(3f, top + StandingCentre, 0f), new Vector3(0f, top + StandingCentre, -3f), new Vector3(0f, top + StandingCentre, 3f) },
                out ActivityRunner runner);
            Serialize(runner.Config, "_scoreFormat", ScoreFormat.Seconds);
            Transform root = log.transform;

            GameObject platform = Shape(PrimitiveType.Cylinder, "Platform", root, new Vector3(0f, top * 0.5f, 0f), new Vector3(radius * 2f, top * 0.5f, radius * 2f), solid: true);
            Transform platformTop = Child("PlatformTop", root, new Vector3(0f, top, 0f));

            var configs = new LogConfig[3];
            var visuals = new GameObject[configs.Length];
            var rotor = Child("Rotor", platformTop, Vector3.zero).gameObject.AddComponent<Rigidbody>();
            rotor.isKinematic = true;
            for (int d = 0; d < configs.Length; d++)
            {
                configs[d] = Config<LogConfig>();
                configs[d].name = "LogConfig" + d;
                visuals[d] = Child("Difficulty" + d, rotor.transform, Vector3.up * configs[d].LogHeight).gameObject;
                for (int a = 0; a <= d; a++)
                {
                    Transform axis = Child("Axis_" + a, visuals[d].transform, Vector3.zero);
                    axis.localRotation = Quaternion.Euler(0f, a * 180f / (d + 1), 0f);
                    Shape(PrimitiveType.Cylinder, "Beam", axis, Vector3.zero, new Vector3(configs[d].LogRadius * 2f, radius, configs[d].LogRadius * 2f), solid: false)
                        .transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
                }
            }

            Serialize(log, "_config", configs[0]);
            Serialize(log, "_difficultyConfigs", configs);
            Serialize(log, "_difficultyVisuals", visuals);
            Serialize(log, "_rotor", rotor);
            Serialize(log, "_platformTop", platformTop);
            Serialize(log, "_platformRadius", radius);
            Serialize(log, "_platform", platform.transform);
            Button<LogDifficultyButton>("LogDifficulty", root, new Vector3(5f, 1f, -10f)).Configure(log);
        }

        /// <summary>A site's root with its own ground under it.</summary>
        static Transform SiteGround(string name, Vector3 at, Vector3 size)
        {
            Transform site = new GameObject(name).transform;
            site.position = at;
            Child(name + "Ground", site, new Vector3(0f, -0.5f, 0f)).gameObject.AddComponent<BoxCollider>().size = size;
            return site;
        }
    }
}
