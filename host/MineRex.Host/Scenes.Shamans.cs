using FishNet.Object;
using MineRex.Activities;
using MineRex.Activities.Shamans;
using TMPro;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace MineRex.Host
{
    public static partial class Scenes
    {
        /// <summary>The shamans' corner of the hub: the runner with the office door; the office and the case locations are scenes of their own.</summary>
        static readonly Vector3 ShamansAt = new(-120f, 0f, -100f);
        static readonly Vector3 ShamanOfficeAt = new(-95f, 0f, -125f);
        /// <summary>The locations lie far enough from the spawn that their fog stays off there.</summary>
        static readonly Vector3 AalAt = new(-130f, 0f, -135f);
        static readonly Vector3 KyzylHouseAt = new(-140f, 0f, -65f);

        /// <summary>
        /// "Шаманы": ShamanActivity with its config, spirit placeholder and spectral catalog, the
        /// runner, pockets and sanity on one scene NetworkObject, its office room with the door to
        /// it and the return point on their own ground, and the HUD.
        /// </summary>
        static partial void Shamans()
        {
            var root = new GameObject("Shamans");
            root.transform.position = ShamansAt;
            root.AddComponent<NetworkObject>();
            Floor(root.transform, new Vector3(16f, 1f, 16f));

            var game = root.AddComponent<ShamanActivity>();
            Serialize(game, "_config", Config<ShamanConfig>());
            Serialize(game, "_horrorBreathing", AudioClip.Create("ShamanBreathing", 4410, 1, 44100, false));
            Serialize(game, "_spectralCatalog", SpectralCatalog());

            var config = ScriptableObject.CreateInstance<ActivityConfig>();
            config.name = "ShamansConfig";
            Serialize(config, "_displayName", "Шаманы");
            Serialize(config, "_rulesText", "Найдите улики, узнайте духа и проведите его обряд, пока он не рассвирепел");
            // The case ends the round itself (its own time limit), so the run has none.
            Serialize(config, "_maxDuration", 0f);

            var runner = root.AddComponent<ActivityRunner>();
            Serialize(runner, "_config", config);
            Serialize(runner, "_activity", game);
            Serialize(runner, "_returnPoint", Child("ShamansReturnPoint", root.transform, new Vector3(0f, StandingCentre, -4f)));
            root.AddComponent<ShamanPockets>();
            root.AddComponent<ShamanSanity>();
            var room = root.AddComponent<ActivityRoom>();
            room.Configure(ShamanIds.OfficeScene, 20f);
            Button<ActivityRoomDoor>("ShamanOfficeDoor", root.transform, new Vector3(0f, 1f, 3f)).Configure(room);

            new GameObject("ShamanHud").AddComponent<ShamanHud>().Configure(game, runner);
        }

        /// <summary>The hostess's office: start spots, the board, the case and location buttons, ready and start, the way out.</summary>
        static void ShamanOffice()
        {
            var office = new GameObject("ShamanOffice");
            office.transform.position = ShamanOfficeAt;
            Floor(office.transform, new Vector3(12f, 1f, 12f));
            office.AddComponent<ActivityArena>().Configure(new[]
            {
                Child("ShamanOfficeStart0", office.transform, new Vector3(-1f, StandingCentre, 0f)), Child("ShamanOfficeStart1", office.transform, new Vector3(1f, StandingCentre, 0f)),
                Child("ShamanOfficeStart2", office.transform, new Vector3(-1f, StandingCentre, -1.5f)), Child("ShamanOfficeStart3", office.transform, new Vector3(1f, StandingCentre, -1.5f)),
            });
            var board = Child("ShamanOfficeBoard", office.transform, new Vector3(0f, 2f, 4f)).gameObject;
            board.AddComponent<ShamanOfficeBoard>().Configure(board.AddComponent<TextMeshPro>());
            Button<ShamanCaseButton>("ShamanCaseButton", office.transform, new Vector3(-1.5f, 1.2f, 2f)).Configure(null);
            Button<ShamanCaseButton>("ShamanLocationButton", office.transform, new Vector3(1.5f, 1.2f, 2f)).Configure(null, changeLocation: true);
            Button<ActivityReadyButton>("ShamanReadyButton", office.transform, new Vector3(-3f, 1.2f, 0f));
            Button<ActivityStartButton>("ShamanStartButton", office.transform, new Vector3(3f, 1.2f, 0f));
            Button<ActivityRoomDoor>("ShamanOfficeExit", office.transform, new Vector3(0f, 1f, -4f));
        }

        static void AalLocation() => ShamanLocationScene(ShamanIds.DefaultLocation, AalAt);

        static void KyzylHouseLocation() => ShamanLocationScene("kyzyl-house", KyzylHouseAt);

        /// <summary>
        /// A case location (the arena scene ShamanLocation_id): its ground and navmesh, the centre,
        /// the hearth with the rite buttons, four evidence spots, two lamps, a woodshed corner to hide in, the van with the start
        /// spots and the drive button inside a sanctuary with two hunt doors, the van's equipment
        /// (the five tools and the thermos), offerings and things for the spirit to move.
        /// </summary>
        static void ShamanLocationScene(string id, Vector3 at)
        {
            var root = new GameObject("ShamanLocation " + id);
            root.transform.position = at;
            Transform site = root.transform;
            Floor(site, new Vector3(50f, 1f, 50f));
            Child("Navigation", site, Vector3.zero).gameObject.AddComponent<ShamanNavigation>()
                .Configure(new NavMeshData { name = "ShamanNavMesh " + id, sourceBounds = new Bounds(at, new Vector3(50f, 0f, 50f)) });

            Transform hearth = Child("Hearth", site, new Vector3(0f, 0f, 4f));
            Transform[] anchors =
            {
                Child("Anchor0", site, new Vector3(-10f, 0f, 12f)), Child("Anchor1", site, new Vector3(10f, 0f, 12f)),
                Child("Anchor2", site, new Vector3(-12f, 0f, -2f)), Child("Anchor3", site, new Vector3(12f, 0f, -2f)),
            };
            Light[] lights = { Lamp("Lamp0", site, new Vector3(0f, 3f, 4f)), Lamp("Lamp1", site, new Vector3(0f, 3f, 12f)) };
            Button<ShamanRiteButton>("DrumButton", site, new Vector3(-2f, 1.2f, 4f)).Configure("drum");
            Button<ShamanRiteButton>("BellButton", site, new Vector3(2f, 1.2f, 4f)).Configure("bell");
            Button<ShamanRiteButton>("SilenceButton", site, new Vector3(0f, 1.2f, 6.5f)).Configure(ShamanRiteButton.Silence);

            // A woodshed corner to hide in: walls behind and on both sides, open to the south.
            Transform nook = Child("Woodshed", site, new Vector3(-6f, 0f, -4f));
            Shape(PrimitiveType.Cube, "BackWall", nook, new Vector3(0f, 1f, 0.7f), new Vector3(1.6f, 2f, 0.2f), solid: true);
            Shape(PrimitiveType.Cube, "LeftWall", nook, new Vector3(-0.7f, 1f, 0f), new Vector3(0.2f, 2f, 1.6f), solid: true);
            Shape(PrimitiveType.Cube, "RightWall", nook, new Vector3(0.7f, 1f, 0f), new Vector3(0.2f, 2f, 1.6f), solid: true);

            Transform van = Child("Van", site, new Vector3(0f, 0f, -14f));
            van.gameObject.AddComponent<ActivityArena>().Configure(new[]
            {
                Child("VanSeat0", van, new Vector3(-0.5f, StandingCentre, 0.8f)), Child("VanSeat1", van, new Vector3(0.5f, StandingCentre, 0.8f)),
                Child("VanSeat2", van, new Vector3(-0.5f, StandingCentre, -0.8f)), Child("VanSeat3", van, new Vector3(0.5f, StandingCentre, -0.8f)),
            });
            Button<ShamanRiteButton>("DriveButton", van, new Vector3(0f, 1.2f, -2f)).Configure(ShamanRiteButton.Drive);
            var sanctuary = van.gameObject.AddComponent<ShamanSanctuary>();
            sanctuary.Configure(new Bounds(new Vector3(0f, 1.6f, 0f), new Vector3(8f, 4f, 7f)),
                new[] { HuntDoor(van, 0, new Vector3(0f, 0f, 3.5f), external: true), HuntDoor(van, 1, new Vector3(3.2f, 0f, 0f), external: false) });

            ShamanProp[] props =
            {
                ShamanThing("Flour", site, new Vector3(-1f, 0.15f, -12.5f), null, null, ShamanIds.Flour),
                ShamanThing("Bell", site, new Vector3(-0.5f, 0.15f, -12.5f), null, null, ShamanIds.Bell),
                ShamanThing("Mirror", site, new Vector3(0f, 0.15f, -12.5f), null, null, ShamanIds.Mirror),
                ShamanThing("Incense", site, new Vector3(0.5f, 0.15f, -12.5f), null, null, ShamanIds.Incense),
                ShamanThing("Drum", site, new Vector3(1f, 0.15f, -12.5f), null, null, ShamanIds.Drum),
                ShamanThing("Thermos", site, new Vector3(1f, 0.15f, -15.5f), ShamanActivity.ThermosItem, null, null),
                ShamanThing("Bowl", site, new Vector3(3f, 0.15f, 7f), "bowl", "dishes", null, mass: OfferingMass),
                ShamanThing("Ribbon", site, new Vector3(-3f, 0.15f, 7f), "ribbon", null, null, mass: OfferingMass),
                ShamanThing("Cup", site, new Vector3(-5f, 0.15f, 9f), null, "dishes", null),
                ShamanThing("Plate", site, new Vector3(5f, 0.15f, 9f), null, "dishes", null),
                ShamanThing("Socks", site, new Vector3(0f, 0.15f, 10f), null, "socks", null),
                ShamanThing("Chest", site, new Vector3(6f, 0.4f, 0f), null, null, null, heavy: true),
            };

            // The mirror's glass, which the held mirror reflects in during a dangerous call.
            Shape(PrimitiveType.Cube, "PreparedVisual", props[2].transform, Vector3.zero, new Vector3(1f, 1f, 0.1f), solid: false)
                .GetComponent<Renderer>().sharedMaterial = WorldMaterial("SP_Mirror");

            var location = root.AddComponent<ShamanLocation>();
            location.Configure(id, anchors, hearth, Child("Center", site, Vector3.zero), 20f, lights, props);
            location.ConfigureVan(van, new Vector3(2.4f, 2.4f, 4.8f));
            location.ConfigureSanctuary(sanctuary);
        }

        /// <summary>
        /// Offerings can't be picked up: they reach the hearth pushed. At this weight a push shoves one
        /// a couple of metres along the ground rather than flinging it off the site.
        /// </summary>
        const float OfferingMass = 8f;

        /// <summary>A thing at the site: a networked prop (tools and the thermos go in hand and pocket; a heavy one is a chest).</summary>
        static ShamanProp ShamanThing(string name, Transform site, Vector3 localPosition, string item, string category, string tool, bool heavy = false, float mass = 1f)
        {
            GameObject thing = heavy
                ? Prop(name, site.TransformPoint(localPosition), new Vector3(0.8f, 0.8f, 0.6f), 30f, 2)
                : Prop(name, site.TransformPoint(localPosition), new Vector3(0.25f, 0.3f, 0.25f), mass, 1);
            thing.transform.SetParent(site, true);
            var prop = thing.AddComponent<ShamanProp>();
            prop.Configure(item, category, tool, heavy);
            return prop;
        }

        /// <summary>A hunt door of the sanctuary: its leaf (what one looks at), the passage it closes and its navmesh obstacle.</summary>
        static ShamanHuntDoor HuntDoor(Transform sanctuary, int index, Vector3 localPosition, bool external)
        {
            Transform door = Child("HuntDoor " + index, sanctuary, localPosition);
            GameObject leaf = Shape(PrimitiveType.Cube, "Leaf", door, new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 0.1f), solid: true);
            var passage = Child("Passage", door, new Vector3(0f, 1f, 0f)).gameObject.AddComponent<BoxCollider>();
            passage.size = new Vector3(1.2f, 2f, 1f);
            passage.isTrigger = true;
            door.gameObject.AddComponent<NavMeshObstacle>();
            var hunt = door.gameObject.AddComponent<ShamanHuntDoor>();
            hunt.Configure(leaf.transform, passage, index, external);
            return hunt;
        }

        static Light Lamp(string name, Transform parent, Vector3 localPosition)
        {
            var lamp = Child(name, parent, localPosition).gameObject.AddComponent<Light>();
            lamp.range = 12f;
            return lamp;
        }

        /// <summary>A place's own floor, under its origin.</summary>
        static void Floor(Transform parent, Vector3 size)
            => Child("Floor", parent, Vector3.down * 0.5f).gameObject.AddComponent<BoxCollider>().size = size;

        /// <summary>
        /// The spectral catalog, its art missing: blank materials and, per ghost kind, a figure
        /// (a capsule body on a skinned renderer) with its ghost visual.
        /// </summary>
        static ShamanSpectralCatalog SpectralCatalog()
        {
            var catalog = ScriptableObject.CreateInstance<ShamanSpectralCatalog>();
            catalog.name = nameof(ShamanSpectralCatalog);
            catalog.Smoke = WorldMaterial("SP_Smoke");
            catalog.Powder = WorldMaterial("SP_Powder");
            catalog.Sole = WorldMaterial("SP_Sole");
            catalog.Spark = WorldMaterial("SP_Spark");
            catalog.Mirror = WorldMaterial("SP_Mirror");
            using (SceneManager.BuildAssets())
                for (int i = 0; i < catalog.Ghosts.Length; i++)
                {
                    var ghost = new GameObject("Ghost " + (ShamanGhostKind)i);
                    Child("Body", ghost.transform, Vector3.up).gameObject.AddComponent<SkinnedMeshRenderer>().sharedMaterial = catalog.Smoke;
                    ghost.AddComponent<ShamanGhostVisual>().Configure((ShamanGhostKind)i, catalog.Smoke, catalog.Spark);
                    catalog.Ghosts[i] = ghost;
                }
            return catalog;
        }
    }
}
