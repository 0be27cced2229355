/*
 * Asset that holds the settings for the network stress test and its statistics: which networked
 * prop prefab to spawn and how many, the circle radius and drop height used to place the props,
 * the statistics averaging window and the logging interval. NetworkRoot creates its diagnostics
 * only when this asset is assigned, and passes the asset to them.
 */
using FishNet.Object;
using UnityEngine;

namespace MineRex.Networking
{
    /// <summary>
    /// Настройки сетевого стресс-теста и статистики: какой физический предмет и
    /// сколько досыпать на сцену, где их раскладывать, окно усреднения статистики и
    /// частота её записи в лог.
    /// </summary>
    [CreateAssetMenu(menuName = "MineRex/Networking/Network Stress Config", fileName = "NetworkStressConfig")]
    public sealed class NetworkStressConfig : ScriptableObject
    {
        [Tooltip("Сетевой физический предмет, которым сервер засыпает сцену")]
        [SerializeField] private NetworkObject _propPrefab;

        /// <summary>
        /// Range and Min limit only values entered in the Inspector; the getters return the stored
        /// values unchanged.
        /// </summary>
        [Tooltip("Сколько предметов досыпать за раз (в Sandbox уже 5 — вместе 20)")]
        [SerializeField, Range(1, 100)] private int _propCount = 15;
        [Tooltip("Радиус круга, по которому раскладываются предметы, м")]
        [SerializeField, Min(0.5f)] private float _spawnRadius = 4f;
        [Tooltip("Высота над точкой появления, м — падают сверху")]
        [SerializeField, Min(0f)] private float _spawnHeight = 2f;
        [Tooltip("Окно усреднения статистики, с")]
        [SerializeField, Min(0.25f)] private float _statsWindow = 1f;
        [Tooltip("Как часто писать статистику в лог, пока сеть запущена, с (0 — не писать)")]
        [SerializeField, Min(0f)] private float _statsLogInterval = 60f;

        public NetworkObject PropPrefab => _propPrefab;
        public int PropCount => _propCount;
        public float SpawnRadius => _spawnRadius;
        public float SpawnHeight => _spawnHeight;
        public float StatsWindow => _statsWindow;
        public float StatsLogInterval => _statsLogInterval;
    }
}
