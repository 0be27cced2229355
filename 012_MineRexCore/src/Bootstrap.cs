/*
 * A single persistent startup object registers the event bus and settings and starts file logging
 * on mobile. It then mirrors streaming assets, loads localization and opens the main menu, or in
 * dedicated mode also brings up a server world. Start registers null platform and lobby services
 * when no platform service exists, and OnDestroy of the live instance clears the service locator.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Core
{
    public sealed class Bootstrap : MonoBehaviour
    {
        private static Bootstrap _instance;
        private static bool _menuLoaded;

        private void Awake()
        {
            // Any later Bootstrap removes itself, so services are registered once and the first
            // object lives on across scene loads.
            if (_instance != null && _instance != this)
            {
                Destroy(gameObject);
                return;
            }

            _instance = this;
            DontDestroyOnLoad(gameObject);

            RegisterServices();
            if (PlatformCapabilities.IsMobile)
                RuntimeFileLogger.Start();
            StartCoroutine(EnterMainMenu());
        }

        private void OnApplicationQuit()
        {
            RuntimeFileLogger.Stop();
        }

        private static IEnumerator EnterMainMenu()
        {
            // The enumerator is advanced by hand because C# forbids yield return inside a try that
            // has a catch. An exception from Prepare is logged, ends mirroring, and startup still
            // goes on to localization and the menu.
            var prepare = StreamingAssetsMirror.Prepare();
            while (true)
            {
                object step;
                try
                {
                    if (!prepare.MoveNext())
                        break;
                    step = prepare.Current;
                }
                catch (System.Exception exception)
                {
                    Debug.LogError($"[Bootstrap] зеркало StreamingAssets: {exception}");
                    break;
                }
                yield return step;
            }
            // Runs only after the mirror loop ends, so Loc reads from
            // StreamingAssets.EffectiveRoot as it stands then.
            Loc.Folder = System.IO.Path.Combine(StreamingAssets.EffectiveRoot, "Localization");
            Loc.Reload();

            if (DedicatedServer.IsDedicated)
            {
                SceneManager.LoadScene("MainMenu");
                // A static coroutine needs a MonoBehaviour to run on, so the live instance hosts
                // the server wait; _menuLoaded stays false on this path.
                _instance.StartCoroutine(EnterDedicatedWorld());
                yield break;
            }

            SceneManager.LoadScene("MainMenu");
            _menuLoaded = true;
        }

        private static IEnumerator EnterDedicatedWorld()
        {
            // Waits use unscaled time, so time scale does not stretch the limits. It allows up to
            // 15 s for INetworkService to be registered and then 20 s for IsServer, giving up with
            // an error at either limit or when StartDedicated returns false.
            float waited = 0f;
            while (!ServiceLocator.TryGet<INetworkService>(out _))
            {
                waited += Time.unscaledDeltaTime;
                if (waited > 15f)
                {
                    Debug.LogError("[Bootstrap] INetworkService не появился — выделенный сервер не запущен.");
                    yield break;
                }
                yield return null;
            }

            if (!ServiceLocator.TryGet(out INetworkService network) || !network.StartDedicated())
            {
                Debug.LogError("[Bootstrap] Выделенный сервер не стартовал.");
                yield break;
            }

            waited = 0f;
            while (!network.IsServer)
            {
                waited += Time.unscaledDeltaTime;
                if (waited > 20f)
                {
                    Debug.LogError("[Bootstrap] Сервер не поднялся за 20 с — выход.");
                    yield break;
                }
                yield return null;
            }

            Debug.Log("[Bootstrap] Сервер поднят — загружаю мир как глобальную сцену.");
            network.LoadGlobalScene("WorldNew");
        }

        private void OnGUI()
        {
            // The yellow error line is drawn only on mobile, until the menu is loaded, and while
            // the logger holds an error.
            if (_menuLoaded || !PlatformCapabilities.IsMobile || string.IsNullOrEmpty(RuntimeFileLogger.LastError))
                return;
            GUI.color = Color.yellow;
            GUI.Label(new Rect(8, Screen.height - 72, Screen.width - 16, 64), RuntimeFileLogger.LastError);
        }

        private void Start()
        {
            // Guard: Destroy defers the Object.Destroy call to end-of-frame, so the
            // first duplicate Bootstrap also reaches Start — it must bail out, not
            // overwrite the live services registered by the real instance.
            if (_instance != this)
                return;

            if (!ServiceLocator.TryGet<IPlatformService>(out var platform))
            {
                platform = new NullPlatformService();
                ServiceLocator.Register<IPlatformService>(platform);

                // A null lobby is added only alongside the null platform and only if no lobby
                // service is registered yet.
                if (!ServiceLocator.TryGet<ILobbyService>(out _))
                    ServiceLocator.Register<ILobbyService>(new NullLobbyService());
            }

            Debug.Log(PlatformCapabilities.IsMobile
                ? $"Платформа: {platform.Name} (Android: Steam недоступен, игра по IP/LAN)."
                : $"Платформа: {platform.Name}, игрок «{platform.PlayerName}».");
        }

        private void OnDestroy()
        {
            if (_instance != this)
                return;

            _instance = null;
            ServiceLocator.Clear();
        }

        private static void RegisterServices()
        {
            ServiceLocator.Register(new EventBus());

            SettingsService.GetOrCreate();
        }
    }
}
