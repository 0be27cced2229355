/*
 * Spawns one player object per client on the server whenever a client is added to a scene. Start
 * subscribes to the scene manager's presence event and to the server's remote and local connection
 * events. A presence addition picks a spawn point in that scene, instantiates the prefab there,
 * spawns it owned by the connection and records it in a registry keyed by client id. A remote
 * disconnect drops the client's registry entry, and a server that is starting clears the registry
 * and resets the point rotation.
 */
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Managing.Scened;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Networking
{
    /// <summary>
    /// Спавнит игроков для сетевой сессии. Срабатывает на сервере, когда клиент добавлен
    /// в сцену: каждый новый игрок встаёт на следующую по счётчику точку спавна этой
    /// сцены, по кругу. Уже заспавненный игрок повторно не создаётся.
    /// </summary>
    public sealed class NetworkPlayerSpawner : MonoBehaviour
    {
        [SerializeField] private NetworkManager _networkManager;
        [SerializeField] private NetworkObject _playerPrefab;

        public NetworkObject PlayerPrefab => _playerPrefab;

        // живые игроки: clientId -> NetworkObject (для повторного входа и чистки)
        private readonly Dictionary<int, NetworkObject> _players = new();

        /// <summary>
        /// Counts players spawned since the server last started, across all scenes, and selects the
        /// next point round-robin: with 3 points and a count of 4, 4 % 3 = 1 picks the second point
        /// in Index order.
        /// </summary>
        private int _spawnCounter;
        /// <summary>
        /// Set only after all subscriptions in Start are made, so OnDestroy does not unsubscribe
        /// when Start returned early on missing setup.
        /// </summary>
        private bool _subscribed;

        private void Start()
        {
            if (_networkManager == null || _playerPrefab == null || _networkManager.SceneManager == null)
            {
                Debug.LogError("[Net] NetworkPlayerSpawner не настроен: нужны NetworkManager и префаб игрока.", this);
                return;
            }

            _networkManager.SceneManager.OnClientPresenceChangeEnd += OnClientPresenceChanged;
            // отключение клиента или остановка сервера - чистка реестра игроков
            _networkManager.ServerManager.OnRemoteConnectionState += OnRemoteConnectionState;
            _networkManager.ServerManager.OnServerConnectionState += OnServerConnectionState;
            _subscribed = true;
        }

        private void OnDestroy()
        {
            if (!_subscribed || _networkManager == null)
            {
                return;
            }

            _networkManager.SceneManager.OnClientPresenceChangeEnd -= OnClientPresenceChanged;
            _networkManager.ServerManager.OnRemoteConnectionState -= OnRemoteConnectionState;
            _networkManager.ServerManager.OnServerConnectionState -= OnServerConnectionState;
        }

        private void OnClientPresenceChanged(ClientPresenceChangeEventArgs args)
        {
            // Only additions matter, and only while the server is running; removals and
            // client-only instances do nothing.
            if (!args.Added || !_networkManager.IsServerStarted || args.Connection == null)
            {
                return;
            }

            NetworkConnection connection = args.Connection;

            // игрок этого клиента уже существует - повторно не спавним
            if (_players.TryGetValue(connection.ClientId, out NetworkObject existing) && existing != null)
            {
                return;
            }

            List<PlayerSpawnPoint> points = PlayerSpawnPoints.InScene(args.Scene);
            PlayerSpawnPoint point = PlayerSpawnPoints.Pick(points, _spawnCounter);
            if (point == null)
            {
                return; // в сцене нет точек спавна - не играбельная сцена, не обязан спавнить
            }

            // The counter advances only once a point exists, so scenes without points do not shift
            // the rotation for later players.
            _spawnCounter++;

            NetworkObject player = Instantiate(_playerPrefab, point.transform.position, point.transform.rotation);
            // Spawning with the connection makes that client the owner and places the object in
            // the scene the client joined.
            _networkManager.ServerManager.Spawn(player, connection, args.Scene);
            _players[connection.ClientId] = player;

            Debug.Log($"[Net] {$"Сервер: игрок клиента #{connection.ClientId} появился в {args.Scene.name} (точка {point.Index})."}");
        }

        private void OnRemoteConnectionState(NetworkConnection connection, RemoteConnectionStateArgs args)
        {
            if (args.ConnectionState == RemoteConnectionState.Stopped)
            {
                // Dropping the entry lets a later presence event with the same client id spawn a
                // new player.
                _players.Remove(connection.ClientId);
            }
        }

        private void OnServerConnectionState(ServerConnectionStateArgs args)
        {
            if (args.ConnectionState == LocalConnectionState.Starting)
            {
                // This runs as the server starts, so each session begins at the first spawn point
                // with an empty registry.
                _players.Clear();
                _spawnCounter = 0;
            }
        }
    }
}
