using FishNet.Object;
using MineRex.Activities;
using MineRex.Activities.Naadym;
using TMPro;
using UnityEngine;

namespace MineRex.Host
{
    public static partial class Scenes
    {
        /// <summary>The middle of the Naadym field, north of the spawn inside the hub.</summary>
        public static readonly Vector3 NaadymField = new(0f, 0f, 200f);

        /// <summary>
        /// The Naadym festival field on its own ground: the Khuresh ring, the archery range and the
        /// Khoomei stage, each a station with its runner, sign-up zone, ready button, board and HUD;
        /// the tournament board over the three; and fishing with the season stone.
        /// </summary>
        static partial void Naadym()
        {
            Transform field = new GameObject("Naadym").transform;
            field.position = NaadymField;
            Child("NaadymGround", field, new Vector3(0f, -0.5f, 15f)).gameObject.AddComponent<BoxCollider>().size = new Vector3(100f, 1f, 70f);
            var config = Config<NaadymConfig>();

            var khuresh = Station<KhureshActivity>("Khuresh", field, new Vector3(-25f, 0f, 0f), "Хуреш",
                "Уронить соперника или вытолкнуть за круг: проигравший выбывает", 2, 300f,
                new[] { new Vector3(-1.5f, 0f, 0f), new Vector3(1.5f, 0f, 0f) }, out ActivityRunner khureshRunner);
            Transform ring = khuresh.transform;
            Serialize(khuresh, "_config", config);
            Serialize(khuresh, "_ringCenter", ring);
            Serialize(khuresh, "_startA", ring.Find("ArenaPoint0"));
            Serialize(khuresh, "_startB", ring.Find("ArenaPoint1"));
            Serialize(khuresh, "_benches", new[] { Child("Bench0", ring, new Vector3(-2f, 0f, -7f)), Child("Bench1", ring, new Vector3(2f, 0f, -7f)) });
            new GameObject("KhureshHud").AddComponent<KhureshHud>().Configure(khuresh, khureshRunner);

            var archery = Station<ArcheryActivity>("Archery", field, new Vector3(25f, 0f, 0f), "Стрельба из лука",
                "Пять стрел в свою мишень, ветер общий: больше очков — выше место", 1, 120f,
                new[] { new Vector3(-3f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(3f, 0f, 0f) }, out ActivityRunner archeryRunner);
            var targets = new Transform[3];
            for (int i = 0; i < targets.Length; i++)
            {
                targets[i] = Shape(PrimitiveType.Cylinder, "Target" + i, archery.transform, new Vector3(-3f + 3f * i, 1.5f, 30f), new Vector3(2f, 0.05f, 2f), solid: true).transform;
                // The disc's face, +Z, looks back at the archers.
                targets[i].localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            Serialize(archery, "_targets", targets);
            Serialize(archery, "_config", config);
            Serialize(archery, "_arrowMaterial", WorldMaterial("Arrow"));
            new GameObject("ArcheryHud").AddComponent<ArcheryHud>().Configure(archery, archeryRunner);

            var khoomei = Station<KhoomeiActivity>("Khoomei", field, new Vector3(0f, 0f, 30f), "Хоомей",
                "Три дорожки, три клавиши: жми ← ↓ → в такт нотам", 1, 90f,
                new[] { new Vector3(-3f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(3f, 0f, 0f) }, out ActivityRunner khoomeiRunner);
            var khoomeiHud = new GameObject("KhoomeiHud");
            khoomeiHud.AddComponent<KhoomeiHud>().Configure(khoomei, khoomeiRunner, khoomeiHud.AddComponent<AudioSource>());

            var tournament = Child("NaadymTournament", field, new Vector3(0f, 3f, 15f)).gameObject;
            tournament.AddComponent<NetworkObject>();
            Serialize(tournament.AddComponent<NaadymTournament>(), "_events", new[] { khureshRunner, archeryRunner, khoomeiRunner });
            Serialize(tournament.GetComponent<NaadymTournament>(), "_board", tournament.AddComponent<TextMeshPro>());

            Fishing(field);
        }

        /// <summary>
        /// A Naadym station: the activity and its runner on a scene NetworkObject with a config of
        /// its name and rules, its arena points, the return point, the sign-up zone, the ready
        /// button and the board.
        /// </summary>
        static T Station<T>(string name, Transform field, Vector3 at, string title, string rules, int minPlayers, float maxDuration,
            Vector3[] arena, out ActivityRunner runner) where T : MonoBehaviour
        {
            var root = Child(name, field, at).gameObject;
            root.AddComponent<NetworkObject>();
            T game = root.AddComponent<T>();

            var config = ScriptableObject.CreateInstance<ActivityConfig>();
            config.name = name + "Config";
            Serialize(config, "_displayName", title);
            Serialize(config, "_rulesText", rules);
            Serialize(config, "_minPlayers", minPlayers);
            Serialize(config, "_maxDuration", maxDuration);

            runner = root.AddComponent<ActivityRunner>();
            Serialize(runner, "_config", config);
            Serialize(runner, "_activity", game);
            var points = new Transform[arena.Length];
            for (int i = 0; i < arena.Length; i++) points[i] = Child("ArenaPoint" + i, root.transform, arena[i]);
            Serialize(runner, "_arenaPoints", points);
            Serialize(runner, "_returnPoint", Child("ReturnPoint", root.transform, new Vector3(0f, 0f, -12f)));

            var zone = Child(name + "Zone", root.transform, new Vector3(0f, 0f, -10f)).gameObject;
            zone.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 3f);
            Serialize(zone.AddComponent<ActivityZone>(), "_runner", runner);
            Serialize(Button<ActivityReadyButton>(name + "Ready", root.transform, new Vector3(3f, 1f, -10f)), "_runner", runner);
            Serialize(Board<ActivityBoard>(name + "Board", root.transform, new Vector3(-3f, 2f, -10f)), "_runner", runner);
            return game;
        }

        /// <summary>
        /// Fishing by the pond: the pier for summer and the ice hole for winter, the service that
        /// runs the casts on a scene NetworkObject, a spot to press at each, the fishing HUD and,
        /// between the two, the season stone that turns summer to winter and back.
        /// </summary>
        static void Fishing(Transform field)
        {
            WorldBlock("Pond", NaadymField + new Vector3(-30f, -0.6f, 40f), new Vector3(10f, 1f, 8f), "Water");
            var go = Child("Fishing", field, new Vector3(-30f, 0f, 35f)).gameObject;
            go.AddComponent<NetworkObject>();
            var service = go.AddComponent<FishingService>();
            Transform[] spots = { Child("FishingPier", go.transform, new Vector3(-2f, 0f, 0f)), Child("FishingIceHole", go.transform, new Vector3(2f, 0f, 3f)) };
            service.Configure(Config<FishingConfig>(), spots);
            Serialize(service, "_winterSpots", new[] { false, true });
            for (int i = 0; i < spots.Length; i++)
                Button<FishingSpotButton>("FishingSpot" + i, spots[i], new Vector3(0f, 0.5f, 1f)).Configure(service, i);
            new GameObject("FishingHud").AddComponent<FishingHud>().Configure(service);
            Button<SeasonStone>("SeasonStone", go.transform, new Vector3(-0.5f, 0.5f, -0.5f));
        }
    }
}
