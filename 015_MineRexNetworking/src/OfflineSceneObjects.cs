/*
 * When no network service is registered or its mode is Offline, Awake switches every NetworkObject
 * in this component's scene, inactive ones included, to non-networked; objects in other loaded
 * scenes are left alone.
 */
using MineRex.Core;
using FishNet.Object;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Networking
{
    /// <summary>
    /// Без запущенной сети сетевые объекты своей сцены становятся обычными объектами сцены.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public sealed class OfflineSceneObjects : MonoBehaviour
    {
        /// <summary>
        /// The -1000 execution order runs this Awake ahead of scripts with the default order in the
        /// same load.
        /// </summary>
        private void Awake()
        {
            if (ServiceLocator.TryGet<INetworkService>(out INetworkService network)
                && network.Mode != NetworkMode.Offline)
            {
                return;
            }

            Scene scene = gameObject.scene;
            NetworkObject[] networkObjects =
                FindObjectsByType<NetworkObject>(
                    FindObjectsInactive.Include,
                    FindObjectsSortMode.None);
            foreach (NetworkObject networkObject in networkObjects)
            {
                if (networkObject.gameObject.scene == scene)
                {
                    networkObject.SetIsNetworked(false);
                }
            }
        }
    }
}
