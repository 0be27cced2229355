using System;
using FishNet.Managing;
using FishNet.Managing.Object;
using FishNet.Object;
using FishNet.Transporting;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Networking
{
    /// <summary>
    /// Сетевые метрики для отладки: FPS, входящий трафик сервера и клиента,
    /// пинг и количество объектов. Метрики считаются локально; сводка
    /// с заданным интервалом пишется в лог, пока сеть запущена.
    /// </summary>
    public sealed class NetworkDiagnostics : IDisposable
    {
        private readonly NetworkManager _manager;
        private readonly NetworkStressConfig _config;
        private readonly NetworkStatsWindow _window;
        private Transport _transport;
        private float _logTimer;
        private int _spawnedProps;

        /// <param name="manager">Тот же NetworkManager, что у сервиса.</param>
        /// <param name="config">Параметры нагрузки и отображения статистики.</param>
        public NetworkDiagnostics(NetworkManager manager, NetworkStressConfig config)
        {
            if (manager == null) throw new ArgumentNullException(nameof(manager));
            _manager = manager;
            if (config == null) throw new ArgumentNullException(nameof(config));
            _config = config;
            // The window length comes from the config and is fixed for this instance's lifetime.
            _window = new NetworkStatsWindow(config.StatsWindow);
        }

        /// <summary>Последний завершённый интервал с FPS и входящим трафиком.</summary>
        public NetworkStatsSample Last => _window.Last;

        /// <summary>Параметры диагностики.</summary>
        public NetworkStressConfig Config => _config;

        /// <summary>Текущий RTT клиента; без запущенного клиента 0.</summary>
        public long PingMs => _manager.IsClientStarted ? _manager.TimeManager.RoundTripTime : 0;

        /// <summary>Число spawned-объектов, видимых локальным хостом или клиентом.</summary>
        public int SpawnedObjects =>
            _manager.IsServerStarted
                ? _manager.ServerManager.Objects.Spawned.Count
                : _manager.IsClientStarted
                    ? _manager.ClientManager.Objects.Spawned.Count
                    : 0;

        /// <summary>Ящики, досыпанные сервером через эту диагностику.</summary>
        public int SpawnedStressProps => _spawnedProps;

        /// <summary>Подписывается на события транспорта для учёта трафика.</summary>
        public void Initialize()
        {
            // The transport is cached so Dispose unsubscribes from the same instance even if the
            // manager later changes it.
            _transport = _manager.TransportManager != null
                ? _manager.TransportManager.Transport
                : null;
            if (_transport != null)
            {
                _transport.OnServerReceivedData += OnServerReceived;
                _transport.OnClientReceivedData += OnClientReceived;
            }
        }

        /// <summary>Отписывается от транспорта.</summary>
        public void Dispose()
        {
            if (_transport != null)
            {
                _transport.OnServerReceivedData -= OnServerReceived;
                _transport.OnClientReceivedData -= OnClientReceived;
                _transport = null;
            }
        }

        /// <summary>Учитывает кадр; с частотой лога пишет сводку в консоль.</summary>
        public void Tick(float deltaTime)
        {
            // Frames are counted even offline, so FPS stays live in the menu.
            _window.AddFrame(deltaTime);
            if (!_manager.IsServerStarted && !_manager.IsClientStarted)
            {
                // With no session running, the spawn counter and log timer reset, so a new session
                // starts from zero.
                _spawnedProps = 0;
                _logTimer = 0f;
                return;
            }

            // An interval of 0 or less turns off periodic logging.
            if (_config.StatsLogInterval <= 0f) return;
            _logTimer += deltaTime;
            if (_logTimer >= _config.StatsLogInterval)
            {
                // The timer resets to zero instead of subtracting, so the overrun is dropped and
                // the interval can drift slightly longer.
                _logTimer = 0f;
                Debug.Log(FishNetNetworkService.LogPrefix + "Стат: " + Describe());
            }
        }

        /// <summary>Сводка для панели и лога.</summary>
        public string Describe()
        {
            var s = _window.Last;
            // A host is labelled "host" because the server check comes first.
            var line = _manager.IsServerStarted ? "хост" : "клиент";
            return
                $"{line}, FPS {s.AverageFps:0} (худший кадр {s.WorstFps:0}), " +
                $"приём: сервер {s.ServerKilobytesPerSecond:0.0} КБ/с, клиент {s.ClientKilobytesPerSecond:0.0} КБ/с, " +
                $"пинг {PingMs} мс, игроков {(_manager.IsServerStarted ? _manager.ServerManager.Clients.Count : 0)}, " +
                $"объектов {SpawnedObjects}";
        }

        /// <summary>
        /// Досыпает ящики по кругу на сервере для стресс-теста.
        /// </summary>
        /// <param name="center">Центр круга.</param>
        public int SpawnStressProps(Vector3 center)
        {
            if (!_manager.IsServerStarted || _config.PropPrefab == null)
            {
                Debug.LogWarning(FishNetNetworkService.LogPrefix + "Досыпать предметы может только хост, и в NetworkStressConfig нужен префаб.");
                return 0;
            }

            var count = _config.PropCount;
            // Props are spread at equal angles; for example, 8 props sit 45° apart at SpawnRadius.
            for (var i = 0; i < count; i++)
            {
                var angle = i * Mathf.PI * 2f / count;
                var position = center
                    + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * _config.SpawnRadius
                    + Vector3.up * (_config.SpawnHeight + (i % 2) * 0.8f);
                var instance = UnityEngine.Object.Instantiate(
                    _config.PropPrefab, position, Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f));
                // Spawn replicates each instance to clients; Instantiate alone would exist only on
                // the server.
                _manager.ServerManager.Spawn(instance);
            }

            _spawnedProps += count;
            Debug.Log(FishNetNetworkService.LogPrefix + $"Сервер: досыпано {count} предметов (всего досыпано {_spawnedProps}).");
            return count;
        }

        /// <summary>Досыпает ящики по кругу вокруг собственного локального игрока.</summary>
        public int SpawnStressPropsAroundLocalPlayer()
        {
            // Without a started client, for example on a dedicated server, the props circle the
            // world origin.
            var player = _manager.IsClientStarted ? _manager.ClientManager.Connection.FirstObject : null;
            return SpawnStressProps(player != null ? player.transform.position : Vector3.zero);
        }

        private void OnServerReceived(ServerReceivedDataArgs args)
        {
            // Only the payload byte count is recorded, on the server side.
            _window.AddReceived(args.Data.Count, 0);
        }

        private void OnClientReceived(ClientReceivedDataArgs args)
        {
            _window.AddReceived(0, args.Data.Count);
        }
    }
}
