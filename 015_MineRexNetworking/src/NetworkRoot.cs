/*
 * Bootstraps networking as a single instance. Awake creates the FishNet-backed network service, a
 * player session and, when a stress config is assigned, network diagnostics, and registers each
 * with the ServiceLocator unless one of that type is already there. Start hooks the service's
 * state and disconnect events. Update ticks the service and diagnostics and prunes session entries
 * for clients the server no longer has. On destruction it disposes the service and diagnostics and
 * unregisters only the instances that are still the registered ones; a departing host sends the
 * game back to the MainMenu scene.
 */
using MineRex.Core;
using FishNet.Managing;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Networking
{
    /// <summary>
    /// Сетевая инфраструктура: один экземпляр, регистрирует сетевой сервис, сессию игроков
    /// и (по желанию) сетевую диагностику в ServiceLocator, ведёт журнал загрузки сцен и
    /// чистит фантомные записи сессии на сервере. Уход хоста - возврат в главное меню.
    /// </summary>
    public sealed class NetworkRoot : MonoBehaviour
    {
        [SerializeField] private NetworkManager _networkManager;
        [SerializeField] private NetworkConfig _config;
        [Tooltip("Необязательно: отладка и стресс-тест сети (2.10)")]
        [SerializeField] private NetworkStressConfig _stressConfig;

        private FishNetNetworkService _service;
        private PlayerSession _session;
        private NetworkDiagnostics _diagnostics;
        private float _nextPrune;

        public INetworkService Service => _service;

        private void Awake()
        {
            // An already registered network service means another root exists, so this copy
            // removes itself before registering anything.
            if (ServiceLocator.TryGet<INetworkService>(out _))
            {
                Destroy(gameObject); // дубликат
                return;
            }

            if (_networkManager == null || _config == null)
            {
                Debug.LogError("[Net] NetworkRoot не настроен: нужны NetworkManager и NetworkConfig.", this);
                return;
            }

            _service = new FishNetNetworkService(_networkManager, _config);
            ServiceLocator.Register<INetworkService>(_service);

            // журнал загрузки/выгрузки сцен: каждая загрузка/выгрузка видна в консоли
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            SceneManager.activeSceneChanged += OnActiveSceneChanged;

            // The session is created even when one is already registered; in that case only the
            // existing one stays published, while this root keeps its own for OnStateChanged.
            _session = new PlayerSession();
            if (!ServiceLocator.TryGet<PlayerSession>(out _))
            {
                ServiceLocator.Register<PlayerSession>(_session);
            }

            // Diagnostics are optional and need a stress config; an already registered instance is
            // kept.
            if (_stressConfig != null && !ServiceLocator.TryGet<NetworkDiagnostics>(out _))
            {
                _diagnostics = new NetworkDiagnostics(_networkManager, _stressConfig);
                ServiceLocator.Register<NetworkDiagnostics>(_diagnostics);
            }
        }

        private void Start()
        {
            // подписки на сервис - только когда ServerManager уже есть
            if (_service != null && _networkManager.ServerManager != null)
            {
                // _service is null when Awake returned early on a duplicate or on missing setup,
                // and then nothing is initialized or subscribed.
                _service.Initialize();
                _service.StateChanged += OnStateChanged;
                _service.Disconnected += OnDisconnected;
                _diagnostics?.Initialize();
            }
        }

        private void Update()
        {
            _service?.Tick();
            // Unscaled time keeps diagnostics and pruning running while Time.timeScale is zero,
            // for example during a pause.
            _diagnostics?.Tick(Time.unscaledDeltaTime);
            PruneGhostPlayers();
        }

        // чистка записей сессии, чьих клиентов уже нет на сервере (раз в секунду)
        private void PruneGhostPlayers()
        {
            // Pruning runs only on a started server, at most once per unscaled second, and against
            // whichever session the locator currently holds.
            if (_networkManager == null || !_networkManager.IsServerStarted
                || Time.unscaledTime < _nextPrune || !ServiceLocator.TryGet<PlayerSession>(out PlayerSession session))
            {
                return;
            }

            // At unscaledTime 10.3 the next prune waits until 11.3; _nextPrune starts at 0, so the
            // first frame after startup with a started server prunes immediately.
            _nextPrune = Time.unscaledTime + 1f;
            // An entry survives while its id is a key in the server's client table; Prune itself
            // spares local entries.
            session.Prune(id => _networkManager.ServerManager.Clients.ContainsKey(id));
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Debug.Log($"[Net] {$"Сцена загружена: {scene.name} ({mode}), всего сцен: {SceneManager.sceneCount}, активна: {SceneManager.GetActiveScene().name}"}");
        }

        private static void OnSceneUnloaded(Scene scene)
        {
            Debug.Log($"[Net] {$"Сцена выгружена: {scene.name}, осталось: {SceneManager.sceneCount - 1}"}");
        }

        private static void OnActiveSceneChanged(Scene from, Scene to)
        {
            Debug.Log($"[Net] Активная сцена: {(from.IsValid() ? from.name : "-")} → {(to.IsValid() ? to.name : "-")}");
        }

        private void OnDestroy()
        {
            // The scene log handlers are removed even for a duplicate or unconfigured root,
            // because removing a handler that was never added has no effect.
            SceneManager.sceneLoaded -= OnSceneLoaded;
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
            SceneManager.activeSceneChanged -= OnActiveSceneChanged;
            if (_service == null)
            {
                return;
            }

            _service.StateChanged -= OnStateChanged;
            _service.Disconnected -= OnDisconnected;
            _service.Dispose();
            // Unregistering only when the locator still holds this exact instance leaves a
            // different registered service in place.
            if (ServiceLocator.TryGet<INetworkService>(out INetworkService current) && ReferenceEquals(current, _service))
            {
                ServiceLocator.Unregister<INetworkService>();
            }

            if (ServiceLocator.TryGet<PlayerSession>(out PlayerSession session) && ReferenceEquals(session, _session))
            {
                ServiceLocator.Unregister<PlayerSession>();
            }

            if (_diagnostics != null)
            {
                _diagnostics.Dispose();
                if (ServiceLocator.TryGet<NetworkDiagnostics>(out NetworkDiagnostics diagnostics) && ReferenceEquals(diagnostics, _diagnostics))
                {
                    ServiceLocator.Unregister<NetworkDiagnostics>();
                }
            }

            _service = null;
        }

        private void OnStateChanged()
        {
            // Going offline empties this root's own session object.
            if (_service.Mode == NetworkMode.Offline)
            {
                _session.Clear();
            }
        }

        private void OnDisconnected(NetworkDisconnectReason reason)
        {
            // Other disconnect reasons leave the current scene as it is; only a departing host
            // returns the game to the menu.
            if (reason != NetworkDisconnectReason.HostLeft)
            {
                return;
            }

            _service.Stop();
            Debug.Log("[Net] Хост завершил игру или связь потеряна — возвращаюсь в главное меню.");
            // Skipping the load when MainMenu is already active avoids reloading the menu scene.
            if (SceneManager.GetActiveScene().name != "MainMenu")
            {
                SceneManager.LoadScene("MainMenu");
            }
        }
    }
}
