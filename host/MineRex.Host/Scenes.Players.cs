using System;
using System.IO;
using FishNet;
using FishNet.Component.Transforming;
using FishNet.Object;
using MineRex.Interaction;
using MineRex.Networking;
using MineRex.Player;
using MineRex.UI;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace MineRex.Host
{
    /// <summary>
    /// The world's players: the ground around the spawn points, the spawn points, the player
    /// prefab (NetworkPlayer and its parts, as the prefab holds them) with the network and offline
    /// spawners, and what the players handle there: props and drinks on a table, a log two carry,
    /// a bench and a push button that repaints a sign.
    /// </summary>
    public static partial class Scenes
    {
        /// <summary>The player's input actions, copied next to the program.</summary>
        public const string PlayerControlsFile = "PlayerControls.inputactions";

        /// <summary>A standing body's centre above the ground it stands on (half the standing height).</summary>
        const float StandingCentre = 0.9f;

        static partial void Players()
        {
            Ground();
            foreach ((int index, Vector3 at) in new[] { (0, new Vector3(0f, 0f, 0f)), (1, new Vector3(1.5f, 0f, -2f)), (2, new Vector3(-1.5f, 0f, -2f)), (3, new Vector3(0f, 0f, -4f)) })
            {
                var point = new GameObject("PlayerSpawnPoint " + index);
                // The point holds the standing body's centre, where its ride spring keeps it off the floor.
                point.transform.position = at + Vector3.up * StandingCentre;
                Serialize(point.AddComponent<PlayerSpawnPoint>(), "_index", index);
            }

            NetworkObject prefab;
            using (SceneManager.BuildAssets()) prefab = PlayerPrefab();

            var spawner = new GameObject("PlayerSpawner");
            NetworkPlayerSpawner network = spawner.AddComponent<NetworkPlayerSpawner>();
            Serialize(network, "_networkManager", InstanceFinder.NetworkManager);
            Serialize(network, "_playerPrefab", prefab);
            Serialize(spawner.AddComponent<OfflinePlayerSpawner>(), "_playerPrefab", prefab.gameObject);
            new GameObject("OfflineSceneObjects").AddComponent<OfflineSceneObjects>();

            Props();
            Bench(new Vector3(-1.6f, 0f, 0.6f));
            PaintButton(new Vector3(1.6f, 1.2f, 0.9f), new Vector3(2.4f, 1.5f, 2.2f));
        }

        /// <summary>The hub's floor around the spawn points (the level's geometry is art, not in the build).</summary>
        static void Ground()
        {
            var ground = new GameObject("Ground");
            ground.transform.position = Vector3.down * 0.5f;
            ground.AddComponent<BoxCollider>().size = new Vector3(40f, 1f, 40f);
        }

        /// <summary>
        /// The player prefab: the body (Rigidbody, capsule) with its parts on the root, the model
        /// (capsule, animator, gesture bones) that also lies down as the hips, the eyes with the
        /// camera and crosshair, and the voice's source at the head. The parts only the own player
        /// runs start off; NetworkPlayer turns them on for the local player.
        /// </summary>
        static NetworkObject PlayerPrefab()
        {
            var root = new GameObject("Player");
            NetworkObject networkObject = root.AddComponent<NetworkObject>();
            Rigidbody body = root.AddComponent<Rigidbody>();
            root.AddComponent<CapsuleCollider>();

            GameObject model = Shape(PrimitiveType.Capsule, "Model", root.transform, Vector3.zero, Vector3.one, solid: false);
            Animator animator = model.AddComponent<Animator>();
            Transform head = Child("head", model.transform, new Vector3(0f, 0.75f, 0f));
            Transform upperArm = Child("upperarm_r", model.transform, new Vector3(0.3f, 0.45f, 0f));
            Transform lowerArm = Child("lowerarm_r", upperArm, new Vector3(0f, -0.3f, 0f));
            Child("hand_r", lowerArm, new Vector3(0f, -0.25f, 0f));

            Transform eyes = Child("Eyes", root.transform, new Vector3(0f, 0.78f, 0f));
            var view = new GameObject("Camera");
            view.transform.SetParent(eyes, false);
            view.tag = "MainCamera";
            Camera camera = view.AddComponent<Camera>();
            view.AddComponent<AudioListener>();
            Child("Crosshair", view.transform, Vector3.forward);
            view.SetActive(false);
            Transform voice = Child("Voice", root.transform, new Vector3(0f, head.localPosition.y, 0f));

            var interactionConfig = Config<InteractionConfig>();
            var grabConfig = Config<GrabConfig>();
            var movementConfig = Config<PlayerMovementConfig>();
            var animationConfig = Config<PlayerAnimationConfig>();

            PlayerInputReader input = root.AddComponent<PlayerInputReader>();
            Serialize(input, "_actions", InputActionAsset.FromJson(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, PlayerControlsFile))));

            PlayerMovement movement = root.AddComponent<PlayerMovement>();
            Serialize(movement, "_config", movementConfig);
            Serialize(movement, "_input", input);
            Serialize(movement, "_viewReference", eyes);
            Serialize(movement, "_visual", model.transform);

            PlayerCamera playerCamera = root.AddComponent<PlayerCamera>();
            Serialize(playerCamera, "_config", Config<PlayerCameraConfig>());
            Serialize(playerCamera, "_input", input);
            Serialize(playerCamera, "_movement", movement);
            Serialize(playerCamera, "_eyes", eyes);
            Serialize(playerCamera, "_camera", camera);

            RagdollController ragdoll = root.AddComponent<RagdollController>();
            Serialize(ragdoll, "_input", input);
            Serialize(ragdoll, "_movement", movement);
            Serialize(ragdoll, "_animator", animator);
            Serialize(ragdoll, "_hips", model.transform);

            Interactor interactor = root.AddComponent<Interactor>();
            Serialize(interactor, "_config", interactionConfig);
            Serialize(interactor, "_rayOrigin", view.transform);
            Serialize(interactor, "_reachOrigin", eyes);

            PropGrabber grabber = root.AddComponent<PropGrabber>();
            Serialize(grabber, "_config", grabConfig);
            Serialize(grabber, "_holdOrigin", eyes);

            PlayerInteraction interaction = root.AddComponent<PlayerInteraction>();
            Serialize(interaction, "_input", input);
            Serialize(interaction, "_interactor", interactor);
            Serialize(interaction, "_ragdoll", ragdoll);
            Serialize(interaction, "_grabber", grabber);
            Serialize(interaction, "_movement", movement);

            PlayerPush push = root.AddComponent<PlayerPush>();
            Serialize(push, "_config", Config<PlayerPushConfig>());
            Serialize(push, "_input", input);
            Serialize(push, "_origin", eyes);
            Serialize(push, "_ragdoll", ragdoll);
            Serialize(push, "_grabber", grabber);

            PlayerEmotes emotes = root.AddComponent<PlayerEmotes>();
            Serialize(emotes, "_config", Config<PlayerEmoteConfig>());
            Serialize(emotes, "_input", input);
            Serialize(emotes, "_movement", movement);
            Serialize(emotes, "_animator", animator);
            Serialize(emotes, "_ragdoll", ragdoll);
            Serialize(emotes, "_camera", playerCamera);
            Serialize(emotes, "_grabber", grabber);

            root.AddComponent<PlayerGestures>().Configure(animator);

            NetworkTransform networkTransform = root.AddComponent<NetworkTransform>();
            PlayerNetworkSync sync = root.AddComponent<PlayerNetworkSync>();
            Serialize(sync, "_config", Config<PlayerNetworkConfig>());
            Serialize(sync, "_animationConfig", animationConfig);
            Serialize(sync, "_movement", movement);
            Serialize(sync, "_camera", playerCamera);
            Serialize(sync, "_emotes", emotes);
            Serialize(sync, "_ragdoll", ragdoll);
            Serialize(sync, "_animator", animator);
            Serialize(sync, "_model", model.transform);
            Serialize(sync, "_networkTransform", networkTransform);
            Serialize(sync, "_push", push);

            PlayerSeat seat = root.AddComponent<PlayerSeat>();
            seat.Configure(input, movement, sync, new Behaviour[] { interaction, push, emotes, ragdoll });

            PlayerCombat combat = root.AddComponent<PlayerCombat>();
            var combatConfig = Config<CombatConfig>();
            Serialize(combatConfig, "_firstPersonPrefab", FirstPersonArms());
            combat.Configure(combatConfig, input, playerCamera, ragdoll, seat, animator);
            root.AddComponent<CombatHud>().Configure(combat);

            AudioSource voiceSource = voice.gameObject.AddComponent<AudioSource>();
            PlayerVoice playerVoice = root.AddComponent<PlayerVoice>();
            Serialize(playerVoice, "_config", Config<VoiceConfig>());
            Serialize(playerVoice, "_input", input);
            Serialize(playerVoice, "_source", voiceSource);

            PlayerFootsteps footsteps = root.AddComponent<PlayerFootsteps>();
            Serialize(footsteps, "_config", Config<FootstepConfig>());
            Serialize(footsteps, "_movement", movement);
            root.AddComponent<PlayerBodySounds>();

            PlayerAnimatorDriver driver = root.AddComponent<PlayerAnimatorDriver>();
            Serialize(driver, "_config", animationConfig);
            Serialize(driver, "_movement", movement);
            Serialize(driver, "_animator", animator);

            PlayerInputDebugOverlay overlay = root.AddComponent<PlayerInputDebugOverlay>();
            InteractionPromptView prompt = root.AddComponent<InteractionPromptView>();
            Serialize(prompt, "_interactor", interactor);
            Serialize(prompt, "_input", input);

            NetworkPlayer player = root.AddComponent<NetworkPlayer>();
            Behaviour[] localOnly = { input, movement, playerCamera, interactor, grabber, interaction, push, emotes, driver, overlay, prompt };
            foreach (Behaviour behaviour in localOnly) behaviour.enabled = false;
            Serialize(player, "_body", body);
            Serialize(player, "_localOnlyBehaviours", localOnly);
            Serialize(player, "_localOnlyObjects", new[] { view });
            Serialize(player, "_ragdoll", ragdoll);
            return networkObject;
        }

        /// <summary>The first-person arms (CombatConfig's prefab): two arms and a knife under the view model.</summary>
        static GameObject FirstPersonArms()
        {
            var arms = new GameObject("FirstPersonArms");
            Transform left = Shape(PrimitiveType.Cube, "LeftArm", arms.transform, Vector3.zero, new Vector3(0.08f, 0.08f, 0.45f), solid: false).transform;
            Transform right = Shape(PrimitiveType.Cube, "RightArm", arms.transform, Vector3.zero, new Vector3(0.08f, 0.08f, 0.45f), solid: false).transform;
            Transform knife = Shape(PrimitiveType.Cube, "Knife", right, Vector3.zero, new Vector3(0.02f, 0.03f, 0.2f), solid: false).transform;
            arms.AddComponent<FirstPersonViewModel>().Configure(Config<FirstPersonViewConfig>(), left, right, knife);
            return arms;
        }

        /// <summary>
        /// A table with a vase, two drinks and a crate on it, and a log on the ground that takes two
        /// to carry: networked props the server owns while nobody holds them.
        /// </summary>
        static void Props()
        {
            var table = Shape(PrimitiveType.Cube, "Table", null, new Vector3(0f, 0.4f, 1.6f), new Vector3(2.4f, 0.8f, 0.6f), solid: true);
            float top = table.transform.position.y + 0.4f;
            var breakable = Config<BreakableConfig>();

            GameObject vase = Prop("Vase", new Vector3(-0.9f, top + 0.2f, 1.5f), new Vector3(0.25f, 0.4f, 0.25f), 2f, 1);
            Serialize(vase.AddComponent<BreakableProp>(), "_config", breakable);

            foreach ((string name, float x, DrinkKind kind) in new[] { ("Beer", -0.3f, DrinkKind.Beer), ("Vodka", 0.3f, DrinkKind.Vodka) })
            {
                GameObject drink = Prop(name, new Vector3(x, top + 0.15f, 1.5f), new Vector3(0.1f, 0.3f, 0.1f), 0.6f, 1);
                Serialize(drink.AddComponent<BreakableProp>(), "_config", breakable);
                drink.AddComponent<DrinkProp>().Configure(kind);
            }

            GameObject crate = Prop("Crate", new Vector3(0.9f, top + 0.2f, 1.5f), new Vector3(0.4f, 0.4f, 0.4f), 8f, 1);
            crate.AddComponent<ImpactDealer>();

            Prop("Log", new Vector3(1.3f, 0.15f, -0.3f), new Vector3(0.3f, 0.3f, 2f), 30f, 2);
        }

        /// <summary>A networked prop to pick up: a solid box with its body, highlight and grab parts.</summary>
        static GameObject Prop(string name, Vector3 position, Vector3 size, float mass, int holders)
        {
            GameObject prop = Shape(PrimitiveType.Cube, name, null, position, size, solid: true);
            prop.AddComponent<NetworkObject>();
            prop.AddComponent<Rigidbody>().mass = mass;
            prop.AddComponent<InteractableHighlight>();
            Serialize(prop.AddComponent<GrabbableProp>(), "_maxHolders", holders);
            prop.AddComponent<NetworkedPhysicsProp>();
            return prop;
        }

        /// <summary>A two-seat bench: each seat is a spot to look at and press E, with where one sits and where one stands up.</summary>
        static void Bench(Vector3 position)
        {
            var bench = new GameObject("Bench");
            bench.transform.position = position;
            bench.AddComponent<NetworkObject>();
            SeatingArea area = bench.AddComponent<SeatingArea>();
            for (int i = 0; i < 2; i++)
            {
                var seat = new Vector3(-0.4f + 0.8f * i, 0.25f, 0f);
                GameObject spot = Shape(PrimitiveType.Cube, "Seat " + i, bench.transform, seat, new Vector3(0.7f, 0.5f, 0.5f), solid: true);
                // The points hang off the bench, not the scaled seat; one gets up behind it, the table being in front.
                Transform sit = Child("SitPoint", bench.transform, seat + new Vector3(0f, StandingCentre - 0.25f, 0f));
                Transform exit = Child("ExitPoint", bench.transform, seat + new Vector3(0f, StandingCentre - 0.25f, -0.9f));
                spot.AddComponent<SeatSpot>().Configure(area, i, sit, exit);
            }
        }

        /// <summary>A push button whose press repaints a sign with the next colour.</summary>
        static void PaintButton(Vector3 position, Vector3 signPosition)
        {
            GameObject sign = Shape(PrimitiveType.Cube, "Sign", null, signPosition, new Vector3(1f, 0.6f, 0.05f), solid: true);
            RendererColorCycler cycler = sign.AddComponent<RendererColorCycler>();
            Serialize(cycler, "_renderer", sign.GetComponent<Renderer>());

            GameObject button = Shape(PrimitiveType.Cube, "PaintButton", null, position, new Vector3(0.2f, 0.2f, 0.1f), solid: true);
            GameObject cap = Shape(PrimitiveType.Cube, "Cap", button.transform, new Vector3(0f, 0f, -0.6f), new Vector3(0.6f, 0.6f, 0.4f), solid: false);
            PushButton push = button.AddComponent<PushButton>();
            Serialize(push, "_cap", cap.transform);
            push.Pressed.AddListener(cycler.Next);
        }

        /// <summary>A shape as the scene holds it: with its collider when solid, without one when only seen.</summary>
        static GameObject Shape(PrimitiveType type, string name, Transform parent, Vector3 position, Vector3 scale, bool solid)
        {
            GameObject shape = GameObject.CreatePrimitive(type);
            shape.name = name;
            if (!solid) UnityEngine.Object.DestroyImmediate(shape.GetComponent<Collider>());
            shape.transform.SetParent(parent, false);
            shape.transform.localPosition = position;
            shape.transform.localScale = scale;
            return shape;
        }

        static Transform Child(string name, Transform parent, Vector3 localPosition)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            child.transform.localPosition = localPosition;
            return child.transform;
        }

        static T Config<T>() where T : ScriptableObject
        {
            var config = ScriptableObject.CreateInstance<T>();
            config.name = typeof(T).Name;
            return config;
        }
    }
}
