using System;
using System.Collections.Generic;
using System.Reflection;
using FishNet.Managing;
using FishNet.Managing.Transporting;
using FishNet.Object;
using FishNet.Transporting.Multipass;
using FishNet.Transporting.Tugboat;
using MineRex.Activities.Shamans;
using MineRex.Core;
using MineRex.Networking;
using MineRex.Steam;
using UnityEngine;

namespace MineRex.Host
{
    /// <summary>
    /// The scenes, which are not written as files: scene name -> the code that builds the root
    /// objects it holds, each part wired as the scene would wire it. Objects built here get their
    /// Awake and OnEnable once the whole scene stands.
    /// </summary>
    public static partial class Scenes
    {
        public static readonly IReadOnlyDictionary<string, Action> Table = new Dictionary<string, Action>
        {
            [SceneNames.Bootstrap] = Bootstrap,
            [SceneNames.MainMenu] = MainMenu,
            [SceneNames.WorldNew] = WorldNew,
            [ActivityRoomScene] = ActivityRoom,
            [ShamanIds.OfficeScene] = ShamanOffice,
            [ShamanIds.LocationScene(ShamanIds.DefaultLocation)] = AalLocation,
            [ShamanIds.LocationScene("kyzyl-house")] = KyzylHouseLocation,
        };

        static void Bootstrap()
        {
            var bootstrap = new GameObject("Bootstrap");
            bootstrap.AddComponent<Core.Bootstrap>();
            Steam(bootstrap.transform);
            Network();
        }

        /// <summary>
        /// The Steam services, under Bootstrap so its DontDestroyOnLoad keeps Steam up past the
        /// menu load; they wake with the scene, before Bootstrap.Start picks the platform.
        /// </summary>
        static void Steam(Transform bootstrap)
        {
            var steam = new GameObject("Steam");
            steam.transform.SetParent(bootstrap, false);
            var platform = steam.AddComponent<SteamPlatformService>();
            var lobby = steam.AddComponent<SteamLobbyService>();
            Serialize(lobby, "_platform", platform);
            var presence = steam.AddComponent<SteamRichPresence>();
            Serialize(presence, "_platform", platform);
            Serialize(presence, "_lobby", lobby);
        }

        /// <summary>
        /// NetworkRoot as its prefab holds it: the NetworkManager with Multipass [Tugboat,
        /// FishySteamworks] named in its TransportManager, the NetworkConfig and NetworkStressConfig
        /// assets (with a crate as the stress test's prop), and the network debug HUD.
        /// </summary>
        static void Network()
        {
            var root = new GameObject("NetworkRoot");
            var manager = root.AddComponent<NetworkManager>();
            var multipass = root.AddComponent<Multipass>();
            multipass.Transports.Add(root.AddComponent<Tugboat>());
            multipass.Transports.Add(root.AddComponent<FishySteamworks.FishySteamworks>());
            root.AddComponent<TransportManager>().Transport = multipass;

            var config = ScriptableObject.CreateInstance<NetworkConfig>();
            config.name = nameof(NetworkConfig);
            // The public server is this machine's dedicated server; the asset's default stays.
            Serialize(config, "_publicServerAddress", "127.0.0.1");
            var stress = ScriptableObject.CreateInstance<NetworkStressConfig>();
            stress.name = nameof(NetworkStressConfig);
            using (UnityEngine.SceneManagement.SceneManager.BuildAssets())
                Serialize(stress, "_propPrefab", Prop("StressCrate", Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f), 8f, 1).GetComponent<NetworkObject>());

            var networkRoot = root.AddComponent<NetworkRoot>();
            Serialize(networkRoot, "_networkManager", manager);
            Serialize(networkRoot, "_config", config);
            Serialize(networkRoot, "_stressConfig", stress);
            Serialize(root.AddComponent<NetworkDebugHud>(), "_config", config);
        }

        static void MainMenu()
        {
            Menu();
        }

        static partial void Menu();

        /// <summary>The world: chat, the players' spawning, the world's systems, the activities, the
        /// car, the venues and the in-world windows, each part built in its own file.</summary>
        static void WorldNew()
        {
            var chat = new GameObject("TextChat");
            chat.AddComponent<NetworkObject>();
            chat.AddComponent<TextChat>();
            Players();
            WorldSystems();
            Activities();
            Vehicles();
            Venues();
            Sites();
            Delivery();
            Naadym();
            Quiz();
            Rayon();
            Shamans();
            WorldUi();
        }

        static partial void Players();
        static partial void WorldSystems();
        static partial void Activities();
        static partial void Vehicles();
        static partial void Venues();
        static partial void Sites();
        static partial void Delivery();
        static partial void Naadym();
        static partial void Quiz();
        static partial void Rayon();
        static partial void Shamans();
        static partial void WorldUi();

        /// <summary>Sets a serialized field as the inspector does.</summary>
        static void Serialize(object target, string field, object value)
            => target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);
    }
}
