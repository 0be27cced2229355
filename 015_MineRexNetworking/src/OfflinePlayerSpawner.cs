/*
 * Spawns a local, non-networked player when no network session is running, and removes it once
 * networking goes online. Start subscribes to the network service's state changes when a service
 * is registered. It spawns only when there is no service or the mode is Offline. The state handler
 * destroys the offline player as soon as the mode leaves Offline.
 */
using System.Collections.Generic;
using MineRex.Core;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Networking
{
    /// <summary>
    /// Спавн игрока в оффлайн-режиме, когда сеть не запущена (например, запуск сцены из
    /// редактора). Если сеть переходит в онлайн, оффлайн-экземпляр убирается.
    /// </summary>
    public sealed class OfflinePlayerSpawner : MonoBehaviour
    {
        [SerializeField] private GameObject _playerPrefab;

        public GameObject Player => _player;

        private INetworkService _network;
        private GameObject _player;

        private void Start()
        {
            bool hasService = ServiceLocator.TryGet(out _network);
            if (hasService)
            {
                // The subscription is made even in Offline mode, so that a later switch online can
                // remove the offline player.
                _network.StateChanged += OnNetworkStateChanged;
                if (_network.Mode != NetworkMode.Offline)
                {
                    return; // сеть уже запущена - игрока спавнит сервер
                }
            }

            Spawn();
        }

        private void OnDestroy()
        {
            if (_network != null)
            {
                _network.StateChanged -= OnNetworkStateChanged;
            }
        }

        private void Spawn()
        {
            if (_playerPrefab == null)
            {
                Debug.LogError("OfflinePlayerSpawner: не задан префаб игрока.", this);
                return;
            }

            List<PlayerSpawnPoint> points = PlayerSpawnPoints.InScene(gameObject.scene);
            // A player number of 0 always picks the first point in Index order; with no points,
            // the spawner's own transform is used instead.
            PlayerSpawnPoint point = PlayerSpawnPoints.Pick(points, 0);
            Vector3 position = point != null ? point.transform.position : transform.position;
            Quaternion rotation = point != null ? point.transform.rotation : transform.rotation;
            _player = Instantiate(_playerPrefab, position, rotation);

            if (_player.TryGetComponent(out NetworkObject networkObject))
            {
                // A prefab that carries a NetworkObject is switched to non-networked, the same way
                // OfflineSceneObjects treats objects placed in the scene.
                networkObject.SetIsNetworked(false);
            }
        }

        private void OnNetworkStateChanged()
        {
            if (_player != null && _network.Mode != NetworkMode.Offline)
            {
                Destroy(_player);
                _player = null;
            }
        }
    }
}
