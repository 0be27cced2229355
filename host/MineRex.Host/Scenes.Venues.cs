using FishNet.Object;
using MineRex.Cinema;
using MineRex.Interaction;
using MineRex.Stadium;
using TMPro;
using UnityEngine;
using UnityEngine.Video;

namespace MineRex.Host
{
    /// <summary>
    /// The venues in "WorldNew", east of the river (x 54..66) that runs through the hub: the cinema
    /// hall at (80, 0, 40) and the stadium at (82, 0, 120), each on its own floor. The hub music
    /// makes itself (HubMusic.Create); the stadium's VenueAmbience ducks each venue inside the
    /// other and lights the cinema hall.
    /// </summary>
    public static partial class Scenes
    {
        /// <summary>The cinema service the scene's CinemaConfig names: this machine, where its stand-in runs.</summary>
        public const string CinemaServiceUrl = "http://127.0.0.1:8790";

        static partial void Venues()
        {
            CinemaHall(new Vector3(80f, 0f, 40f));
            Stadium(new Vector3(82f, 0f, 120f));
        }

        /// <summary>
        /// The hall (its "Hall" shell, lamps, sconces, aisle lights, seats) with the screen object
        /// "CinemaGameplay" on a scene NetworkObject: CinemaScreen with its video player, sound,
        /// picture (the screen "PreparedVideoScreen" in its frame and mask), label and now-playing
        /// line, FilmTransfer and CinemaReactions on the seats.
        /// </summary>
        static void CinemaHall(Vector3 at)
        {
            var root = new GameObject("Cinema");
            root.transform.position = at;
            Floor("CinemaFloor", root.transform, new Vector3(20f, 1f, 20f));
            Shape(PrimitiveType.Cube, "Hall", root.transform, new Vector3(0f, 4f, 0f), new Vector3(16f, 8f, 16f), solid: false);
            foreach ((string name, Vector3 position) in new[] { ("CinemaInteriorLight", new Vector3(-5f, 7f, 0f)), ("CinemaInteriorLight", new Vector3(5f, 7f, 0f)), ("Light", new Vector3(0f, 3f, -9.5f)) })
                Child(name, root.transform, position).gameObject.AddComponent<Light>().intensity = 1.2f;
            foreach (float x in new[] { -7.8f, 7.8f })
                Shape(PrimitiveType.Cube, x < 0f ? "WallSconce_L" : "WallSconce_R", root.transform, new Vector3(x, 3f, 0f), new Vector3(0.2f, 0.4f, 0.3f), solid: false);
            for (int i = 0; i < 3; i++)
                Shape(PrimitiveType.Cube, "AisleLight_" + i, root.transform, new Vector3(0f, 0.05f, -5f + 3f * i), new Vector3(0.2f, 0.1f, 0.2f), solid: false);

            var config = Config<CinemaConfig>();
            Serialize(config, "_cinemaServerUrl", CinemaServiceUrl);

            var go = new GameObject("CinemaGameplay");
            go.transform.SetParent(root.transform, false);
            go.AddComponent<NetworkObject>();
            var screenWall = Child("Screen", go.transform, new Vector3(0f, 4.5f, 7.5f));
            Renderer picture = Shape(PrimitiveType.Quad, "PreparedVideoScreen", screenWall, Vector3.zero, new Vector3(12f, 6f, 1f), solid: false).GetComponent<Renderer>();
            Shape(PrimitiveType.Quad, "ScreenFrame", screenWall, new Vector3(0f, 0f, 0.02f), new Vector3(12.4f, 6.4f, 1f), solid: false);
            Shape(PrimitiveType.Quad, "Screen_Masking", screenWall, new Vector3(0f, -3.2f, 0.01f), new Vector3(12.4f, 0.4f, 1f), solid: false);
            Text("NowPlaying", go.transform, new Vector3(0f, 8f, 7.4f));
            TextMeshPro label = Text("ScreenLabel", go.transform, new Vector3(0f, 4.5f, 7.4f));
            label.gameObject.AddComponent<MeshRenderer>();

            var screen = go.AddComponent<CinemaScreen>();
            screen.Configure(config, go.AddComponent<VideoPlayer>(), go.AddComponent<AudioSource>(), picture, label);
            go.AddComponent<FilmTransfer>().Configure(config);

            var seats = new GameObject("CinemaSeats");
            seats.transform.SetParent(root.transform, false);
            seats.AddComponent<NetworkObject>();
            SeatingArea area = seats.AddComponent<SeatingArea>();
            for (int i = 0; i < 4; i++)
            {
                var seat = new Vector3(-1.2f + 0.8f * (i % 2) + 1.6f * (i / 2), 0.25f, -2f - 2f * (i / 2));
                GameObject spot = Shape(PrimitiveType.Cube, "CinemaSeat " + i, seats.transform, seat, new Vector3(0.7f, 0.5f, 0.5f), solid: true);
                // As on the hub's bench: the points hang off the row, not the scaled seat, and one gets up behind it.
                spot.AddComponent<SeatSpot>().Configure(area, i,
                    Child("SitPoint", seats.transform, seat + new Vector3(0f, StandingCentre - 0.25f, 0f)),
                    Child("ExitPoint", seats.transform, seat + new Vector3(0f, StandingCentre - 0.25f, -0.9f)));
            }
            var unlit = Shader.Find("Universal Render Pipeline/Unlit");
            go.AddComponent<CinemaReactions>().Configure(area, picture.transform,
                new Material(unlit) { name = "Tomato", color = new Color(0.8f, 0.1f, 0.05f) },
                new Material(unlit) { name = "TomatoSplat", color = new Color(0.7f, 0.05f, 0.02f) });
        }

        /// <summary>
        /// The stadium on a scene NetworkObject: StadiumMusic with its speakers and two boards, the
        /// console's five StadiumButtons, and the light show (spots on the masts, wall strips and
        /// the mast lamps as house lights).
        /// </summary>
        static void Stadium(Vector3 at)
        {
            var root = new GameObject("Stadium");
            root.transform.position = at;
            Floor("StadiumField", root.transform, new Vector3(30f, 1f, 22f));
            root.AddComponent<NetworkObject>();
            var music = root.AddComponent<StadiumMusic>();
            music.Configure(Config<StadiumConfig>(), Child("Speakers", root.transform, new Vector3(0f, 4f, 8f)).gameObject.AddComponent<AudioSource>(),
                new TMP_Text[] { Text("Scoreboard", root.transform, new Vector3(0f, 6f, 9f)), Text("ConsoleBoard", root.transform, new Vector3(-8f, 1.6f, -6f)) });

            StadiumAction[] actions = { StadiumAction.PlayPause, StadiumAction.Previous, StadiumAction.Next, StadiumAction.VolumeDown, StadiumAction.VolumeUp };
            for (int i = 0; i < actions.Length; i++)
                Button<StadiumButton>("StadiumButton " + actions[i], root.transform, new Vector3(-9.2f + 0.6f * i, 1.1f, -6f)).Configure(music, actions[i]);

            var spots = new Light[3];
            var house = new Light[2];
            for (int i = 0; i < spots.Length; i++)
            {
                spots[i] = Child("Spot " + i, root.transform, new Vector3(-8f + 8f * i, 10f, 9f)).gameObject.AddComponent<Light>();
                spots[i].type = LightType.Spot;
                spots[i].transform.rotation = Quaternion.Euler(60f, 180f, 0f);
            }
            for (int i = 0; i < house.Length; i++)
                (house[i] = Child("MastLight " + i, root.transform, new Vector3(i == 0 ? -13f : 13f, 12f, 0f)).gameObject.AddComponent<Light>()).intensity = 2f;
            Renderer[] strips =
            {
                WorldBlock("LedStrip L", at + new Vector3(-14.5f, 2f, 0f), new Vector3(0.1f, 0.3f, 16f), "LedStrip"),
                WorldBlock("LedStrip R", at + new Vector3(14.5f, 2f, 0f), new Vector3(0.1f, 0.3f, 16f), "LedStrip"),
            };
            new GameObject("StadiumLightShow").AddComponent<StadiumLightShow>().Configure(music, spots, strips, house,
                new Material(Shader.Find("Universal Render Pipeline/Unlit")) { name = "Beam" });
        }

        /// <summary>A venue's floor: a solid box whose top is the venue's ground.</summary>
        static void Floor(string name, Transform venue, Vector3 size)
        {
            Child(name, venue, new Vector3(0f, -size.y * 0.5f, 0f)).gameObject.AddComponent<BoxCollider>().size = size;
        }

        /// <summary>A world text (TextMeshPro on its RectTransform).</summary>
        static TextMeshPro Text(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go.AddComponent<TextMeshPro>();
        }
    }
}
