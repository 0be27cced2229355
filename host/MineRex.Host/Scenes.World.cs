using FishNet.Object;
using MineRex.World;
using TMPro;
using UnityEngine;

namespace MineRex.Host
{
    /// <summary>
    /// The world's systems in "WorldNew": the day and night cycle with its sun and sky, the season,
    /// a door, the night lights, the nature sound, the pack wall with the session's pack sync, the
    /// world's bounds with their zones, and a place marker with its localized label.
    /// </summary>
    public static partial class Scenes
    {
        static partial void WorldSystems()
        {
            DayNightCycle cycle = DayNight();
            Season();
            AutoDoors();
            NightLights(cycle);
            NatureSound();
            ContentPacks();
            Zones();
        }

        /// <summary>
        /// The cycle on a scene NetworkObject with its config, the scene's sun, the procedural
        /// skybox it copies and its wind and cricket sources; it makes its stars and post effects
        /// itself. Built first, so it is the world clock when the nature sound wakes.
        /// </summary>
        static DayNightCycle DayNight()
        {
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.type = LightType.Directional;
            sun.shadows = LightShadows.Soft;
            RenderSettings.skybox = new Material(Shader.Find("Skybox/Procedural")) { name = "Skybox" };

            var config = ScriptableObject.CreateInstance<DayCycleConfig>();
            config.name = nameof(DayCycleConfig);
            var go = new GameObject("DayNightCycle");
            go.AddComponent<NetworkObject>();
            var cycle = go.AddComponent<DayNightCycle>();
            Serialize(cycle, "_config", config);
            Serialize(cycle, "_sun", sun);
            Serialize(cycle, "_wind", WorldChild(go.transform, "Wind", Vector3.zero).AddComponent<AudioSource>());
            Serialize(cycle, "_crickets", WorldChild(go.transform, "Crickets", Vector3.zero).AddComponent<AudioSource>());
            return cycle;
        }

        /// <summary>
        /// The season on a scene NetworkObject: the ground gets snow and the river ice, the ice
        /// floor and the ice hole are there in winter only, the river bank in summer only, and the
        /// snowfall follows the camera.
        /// </summary>
        static void Season()
        {
            // The land is solid and reaches the hub's bounds (Zones), where the world's edge is.
            Renderer ground = WorldBlock("Land", new Vector3(0f, -0.5f, 0f), new Vector3(320f, 1f, 320f), "Grass");
            ground.gameObject.AddComponent<BoxCollider>();
            Renderer river = WorldBlock("River", new Vector3(60f, -0.6f, 0f), new Vector3(12f, 1f, 300f), "Water");
            var ice = WorldChild(river.transform, "IceFloor", Vector3.up * 0.5f).AddComponent<BoxCollider>();
            var bank = WorldChild(river.transform, "RiverBank", Vector3.up * 0.5f).AddComponent<BoxCollider>();
            bank.size = new Vector3(1f, 2f, 1f);
            GameObject hole = WorldBlock("IceHole", new Vector3(60f, 0f, 20f), new Vector3(1.5f, 0.1f, 1.5f), "Water").gameObject;

            var go = new GameObject("WorldSeason");
            go.AddComponent<NetworkObject>();
            var snowfall = WorldChild(go.transform, "Snowfall", Vector3.zero).AddComponent<ParticleSystem>();
            go.AddComponent<WorldSeason>().Configure(
                new[] { ground }, WorldMaterial("Snow"),
                new[] { river }, WorldMaterial("Ice"),
                new Collider[] { ice }, new Collider[] { bank },
                new[] { hole }, snowfall);
        }

        /// <summary>A sliding door with two leaves and the sensor in front of and behind it.</summary>
        static void AutoDoors()
        {
            var door = new GameObject("AutoDoor");
            door.transform.position = new Vector3(12f, 0f, 14f);
            Transform leafA = WorldBlock("LeafA", Vector3.zero, new Vector3(0.2f, 3f, 2f), "Glass").transform;
            Transform leafB = WorldBlock("LeafB", Vector3.zero, new Vector3(0.2f, 3f, 2f), "Glass").transform;
            leafA.SetParent(door.transform, false);
            leafB.SetParent(door.transform, false);
            leafA.localPosition = new Vector3(0f, 1.5f, -1f);
            leafB.localPosition = new Vector3(0f, 1.5f, 1f);
            leafA.gameObject.AddComponent<BoxCollider>();
            leafB.gameObject.AddComponent<BoxCollider>();
            door.AddComponent<AutoDoor>().Configure(leafA, leafB, new Vector3(0f, 0f, 2f),
                new Vector3(0f, 1.5f, 0f), new Vector3(10f, 3f, 8f));
        }

        /// <summary>Street lamps, a neon sign and, in the hall, a torch.</summary>
        static void NightLights(DayNightCycle cycle)
        {
            var positions = new[] { new Vector3(-10f, 4f, 10f), new Vector3(0f, 4f, 10f), new Vector3(10f, 4f, 10f) };
            var heads = new Renderer[positions.Length];
            for (int i = 0; i < positions.Length; i++)
                heads[i] = WorldBlock("LampHead", positions[i], new Vector3(0.5f, 0.3f, 0.5f), "Lamp");
            new GameObject("NightLamps").AddComponent<NightLamps>().Configure(cycle, positions, heads);

            Renderer sign = WorldBlock("NeonSign", new Vector3(5f, 3f, -10f), new Vector3(3f, 1f, 0.1f), "Neon");
            var signLight = WorldChild(sign.transform, "SignLight", new Vector3(0f, 0f, -1f)).AddComponent<Light>();
            signLight.range = 6f;
            sign.gameObject.AddComponent<NightSwitchedLight>().Configure(cycle, signLight, 2f,
                new[] { sign }, new Color(1f, 0.3f, 0.6f));

            WorldBlock("HallFloor", new Vector3(350f, -0.5f, 0f), new Vector3(50f, 1f, 50f), "Wood").gameObject.AddComponent<BoxCollider>();
            var torch = new GameObject("Torch");
            torch.transform.position = new Vector3(350f, 2f, 0f);
            var fire = torch.AddComponent<Light>();
            fire.intensity = 1.5f;
            fire.range = 8f;
            torch.AddComponent<FlickerLight>();
        }

        /// <summary>The nature layers; their clips and volumes come from Resources/Nature.</summary>
        static void NatureSound()
        {
            var go = new GameObject("NatureAmbience");
            var nature = go.AddComponent<NatureAmbience>();
            Serialize(nature, "_wind", WorldChild(go.transform, "Wind", Vector3.zero).AddComponent<AudioSource>());
            Serialize(nature, "_birds", WorldChild(go.transform, "Birds", Vector3.zero).AddComponent<AudioSource>());
            Serialize(nature, "_water", WorldChild(go.transform, "Water", Vector3.zero).AddComponent<AudioSource>());
            Serialize(nature, "_night", WorldChild(go.transform, "Night", Vector3.zero).AddComponent<AudioSource>());
            Serialize(nature, "_town", WorldChild(go.transform, "Town", Vector3.zero).AddComponent<AudioSource>());
        }

        /// <summary>
        /// The session's pack sync on a scene NetworkObject, the wall that shows the props pack
        /// (its picture, caption and sound) and the marker above it with its localized label.
        /// </summary>
        static void ContentPacks()
        {
            var sync = new GameObject("PackSessionSync");
            sync.AddComponent<NetworkObject>();
            sync.AddComponent<PackSessionSync>();

            Renderer picture = WorldBlock("PackWall", new Vector3(0f, 2f, -20f), new Vector3(4f, 3f, 0.2f), "PackWall");
            var wall = picture.gameObject.AddComponent<PackWall>();
            var caption = WorldChild(picture.transform, "Caption", new Vector3(0f, -0.7f, -0.6f)).AddComponent<TextMeshPro>();
            Serialize(wall, "_imageRenderer", picture);
            Serialize(wall, "_caption", caption);
            Serialize(wall, "_audioSource", picture.gameObject.AddComponent<AudioSource>());

            var marker = new GameObject("PlaceMarker");
            marker.transform.position = new Vector3(0f, 5f, -20f);
            Renderer arrow = WorldBlock("Arrow", Vector3.zero, Vector3.one, "Marker");
            arrow.transform.SetParent(marker.transform, false);
            var label = WorldChild(marker.transform, "Label", Vector3.up * 1.5f).AddComponent<TextMeshPro>();
            Serialize(label.gameObject.AddComponent<LocalizedText>(), "_key", "world.place.pack_wall");
            marker.AddComponent<PlaceMarker>().Configure(arrow.GetComponent<MeshFilter>(), label);
        }

        /// <summary>
        /// The world's bounds over the hub, where the players are (with the activity's arena north
        /// of it), a hall away from it (an interior) and the autotest ride's straight east of the
        /// Naadym field, and the culling of the zone the camera is not in.
        /// </summary>
        static void Zones()
        {
            var hub = new WorldZone("hub", new Vector3(-160f, -20f, -160f), new Vector3(160f, 80f, 300f));
            var hall = new WorldZone("hall", new Vector3(320f, -10f, -30f), new Vector3(380f, 20f, 30f));
            var ride = new WorldZone("ride", new Vector3(-50f, -20f, 185f), new Vector3(330f, 80f, 225f));
            new GameObject("WorldBounds").AddComponent<WorldBounds>().SetZones(new[] { hub, hall, ride }, 4f, 3f);
            new GameObject("ZoneVisibility").AddComponent<ZoneVisibility>();
        }

        static GameObject WorldChild(Transform parent, string name, Vector3 localPosition)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        /// <summary>A scaled box: a mesh renderer with its own material, the art being missing.</summary>
        static Renderer WorldBlock(string name, Vector3 position, Vector3 size, string material)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            go.transform.localScale = size;
            go.AddComponent<MeshFilter>();
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = WorldMaterial(material);
            return renderer;
        }

        static Material WorldMaterial(string name) => new(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
    }
}
