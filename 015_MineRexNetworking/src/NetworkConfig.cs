using UnityEngine;

namespace MineRex.Networking
{
    /// <summary>
    /// Параметры сетевого слоя (адрес, порт): настраиваются здесь и в
    /// NetworkManager на префабе NetworkRoot (FishNet/Prefabs),
    /// не в коде.
    /// </summary>
    [CreateAssetMenu(fileName = "NetworkConfig",
        menuName = "MineRex/Networking/Network Config")]
    public sealed class NetworkConfig : ScriptableObject
    {
        /// <summary>
        /// This only picks the default route for the menu buttons.
        /// </summary>
        [Tooltip("Маршрут кнопок меню: Tugboat — LAN/127.0.0.1; Steam — через Steam (3.4). Лобби Steam всегда идёт через Steam")]
        [SerializeField] private NetworkTransportKind _transport = NetworkTransportKind.Tugboat;
        [Header("Транспорты в Multipass (3.4)")]
        [Tooltip("Индекс Tugboat (напрямую, LAN) в Multipass на NetworkRoot")]
        [SerializeField, Min(0)] private int _directTransportIndex = 0;
        [Tooltip("Индекс FishySteamworks (через Steam) в Multipass на NetworkRoot")]
        [SerializeField, Min(0)] private int _steamTransportIndex = 1;

        /// <summary>Транспорт кнопок меню.</summary>
        public NetworkTransportKind Transport => _transport;

        /// <summary>Адрес хоста по умолчанию для клиента.</summary>
        [Tooltip("Адрес хоста по умолчанию для клиента")]
        [SerializeField] private string _defaultAddress = "127.0.0.1";

        /// <summary>Адрес кнопки «Публичный сервер».</summary>
        public string PublicServerAddress => _publicServerAddress;

        /// <summary>
        /// This is the address used by the public-server menu button.
        /// </summary>
        [Tooltip("Публичный выделенный сервер (решение #60) — кнопка «Публичный сервер» в меню")]
        [SerializeField] private string _publicServerAddress = "203.0.113.10";
        /// <summary>
        /// Tugboat's UDP port outside batch mode; batch mode and --port replace it.
        /// </summary>
        [Tooltip("UDP-порт Tugboat")]
        [SerializeField] private ushort _port = 7770;

        /// <summary>Сколько клиентов принимает сервер (вместе с клиентом хоста).</summary>
        [Tooltip("Сколько клиентов принимает сервер (вместе с клиентом хоста)")]
        [SerializeField, Range(1, 16)] private int _maxClients = 8;

        /// <summary>Писать ли в лог подключения/отключения.</summary>
        [Tooltip("Писать в лог подключения и отключения")]
        [SerializeField] private bool _logConnections = true;

        /// <summary>
        /// Zero disables the timeout.
        /// </summary>
        [Tooltip("Сколько ждать подключения (и запуска хоста), с; потом — «хост не ответил» (3.6). 0 — без предела")]
        [SerializeField, Min(0f)] private float _connectTimeout = 15f;

        /// <summary>Индекс Tugboat в Multipass.</summary>
        public int DirectTransportIndex => _directTransportIndex;
        /// <summary>Индекс FishySteamworks в Multipass.</summary>
        public int SteamTransportIndex => _steamTransportIndex;

        /// <summary>Адрес хоста по умолчанию для клиента.</summary>
        public string DefaultAddress => _defaultAddress;

        /// <summary>UDP-порт Tugboat.</summary>
        public ushort Port => _port;

        /// <summary>Сколько клиентов принимает сервер (вместе с клиентом хоста).</summary>
        public int MaxClients => _maxClients;

        /// <summary>Писать ли в лог подключения/отключения.</summary>
        public bool LogConnections => _logConnections;

        /// <summary>Таймаут подключения, с; 0 — без предела.</summary>
        public float ConnectTimeout => _connectTimeout;
    }
}
