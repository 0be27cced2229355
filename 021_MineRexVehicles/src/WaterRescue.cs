/*
 * On the server, at a fixed interval, finds spawned vehicles and connected players that are inside
 * the river rectangle and below the water surface. It moves each one back to the last dry shore
 * position recorded for it, or to a fallback point if none was recorded. The same checks record a
 * shore position whenever a body is outside the river rectangle widened by the shore inset. The
 * rectangle tests live in a static helper class.
 */
using System.Collections.Generic;
using MineRex.Networking;
using FishNet;
using UnityEngine;

namespace MineRex.Vehicles
{
    /// Этот скрипт возвращает машины и игроков, упавших в реку, на берег.
    public sealed class WaterRescue : MonoBehaviour
    {
        [Tooltip("Высота поверхности воды, м")]
        [SerializeField] private float _waterY = -3f;
        [Tooltip("Область реки на плане: угол с меньшими x и z, м")]
        [SerializeField] private Vector2 _min;
        [Tooltip("Область реки на плане: угол с большими x и z, м")]
        [SerializeField] private Vector2 _max;
        [Tooltip("Тело в воде, когда оно ниже поверхности на этот запас, м (выше — ещё на ограде/мостках)")]
        [SerializeField, Min(0f)] private float _margin = 0.3f;
        [Tooltip("Как часто сервер проверяет, с")]
        [SerializeField, Min(0.1f)] private float _checkInterval = 0.25f;
        [Tooltip("Куда вернуть, если своей сухой точки нет")]
        [SerializeField] private Transform _fallback;
        [Tooltip("Запоминаем берег не ближе этого к кромке реки, м")]
        [SerializeField, Min(0f)] private float _shoreInset = 2f;
        /// <summary>
        /// Uses scaled Time.time, so a zero time scale stops the checks.
        /// </summary>
        private float _nextCheck;
        /// <summary>
        /// Last dry position per client id; no rotation is stored, so players return with identity
        /// rotation.
        /// </summary>
        private readonly Dictionary<int, Vector3> _playerShore = new();
        /// <summary>
        /// Last dry pose per vehicle, with yaw only, so a tilted vehicle is set back upright.
        /// </summary>
        private readonly Dictionary<Vehicle, (Vector3 Position, Quaternion Rotation)> _vehicleShore = new();

        /// <summary>
        /// Static, so it sums rescues from every WaterRescue instance.
        /// </summary>
        public static int Rescues { get; private set; }

        public void Configure(Vector2 min, Vector2 max, float waterY, Transform fallback)
        {
            _min = min; _max = max; _waterY = waterY; _fallback = fallback;
        }

        private void Update()
        {
            // Runs only on a started server; clients skip it.
            if (Time.time < _nextCheck || !InstanceFinder.IsServerStarted) return;
            _nextCheck = Time.time + _checkInterval;
            CheckVehicles();
            CheckPlayers();
        }

        private void CheckVehicles()
        {
            var vehicles = Vehicle.Active;
            for (int i = 0; i < vehicles.Count; i++)
            {
                Vehicle vehicle = vehicles[i];
                if (vehicle == null || !vehicle.IsNetworkSpawned) continue;
                Vector3 point = vehicle.transform.position;
                // Without a shore pose or a fallback the vehicle stays in the water and is tested
                // again on the next check.
                if (WaterRescueMath.IsInWater(point, _min, _max, _waterY, _margin))
                {
                    if (_vehicleShore.TryGetValue(vehicle, out var shore))
                        vehicle.ServerResetTo(shore.Position, shore.Rotation);
                    else if (_fallback != null)
                        vehicle.ServerResetTo(
                            _fallback.position + Vector3.up, _fallback.rotation);
                    else
                        continue;
                    Rescues++;
                    Debug.LogWarning(
                        $"[WaterRescue] Машина {vehicle.name} упала в воду ({point}) — возвращена на берег.");
                    continue;
                }
                // A position between the river edge and the inset, or over the river but above the
                // water line, leaves the recorded shore unchanged.
                if (WaterRescueMath.IsDryShore(point, _min, _max, _shoreInset))
                    _vehicleShore[vehicle] = (point,
                        Quaternion.Euler(0f, vehicle.transform.eulerAngles.y, 0f));
            }
        }
        private void CheckPlayers()
        {
            // entry.Key is the client id that keys the player shore map.
            foreach (var entry in InstanceFinder.ServerManager.Clients)
            {
                var connection = entry.Value;
                // Connections without a spawned player object or an avatar component are skipped.
                if (connection.FirstObject == null
                    || !connection.FirstObject.TryGetComponent<IPlayerAvatar>(out var avatar)) continue;
                Vector3 point = avatar.Position;
                if (WaterRescueMath.IsInWater(point, _min, _max, _waterY, _margin))
                {
                    if (_playerShore.TryGetValue(entry.Key, out var shore))
                        avatar.ServerTeleport(shore, Quaternion.identity);
                    else if (_fallback != null)
                        avatar.ServerTeleport(_fallback.position, _fallback.rotation);
                    else
                        continue;
                    Rescues++;
                    Debug.LogWarning(
                        $"[WaterRescue] Игрок #{entry.Key} упал в воду ({point}) — возвращён на берег.");
                }
                else if (WaterRescueMath.IsDryShore(point, _min, _max, _shoreInset))
                    _playerShore[entry.Key] = point;
            }
        }
    }

    /// Геометрия отдельно от MonoBehaviour.
    public static class WaterRescueMath
    {
        /// <summary>
        /// The bounds are inclusive; expand grows the rectangle on every side, and a negative value
        /// shrinks it.
        /// </summary>
        public static bool InsideRiver(Vector3 point, Vector2 min, Vector2 max, float expand = 0f)
        {
            return point.x >= min.x - expand && point.x <= max.x + expand
                && point.z >= min.y - expand && point.z <= max.y + expand;
        }

        /// Тело в воде, когда оно над рекой и ниже её поверхности с учётом запаса.
        public static bool IsInWater(Vector3 point, Vector2 min, Vector2 max, float waterY, float margin)
        {
            // With waterY -3 and margin 0.3, a body counts as in the water only below -3.3 m, so
            // one at -3.1 on a railing or walkway is left alone.
            return InsideRiver(point, min, max) && point.y < waterY - margin;
        }

        /// Сухо и не у самой воды: такую точку не жалко запомнить берегом.
        public static bool IsDryShore(Vector3 point, Vector2 min, Vector2 max, float inset)
        {
            // With the river spanning x from 0 to 10 and inset 2, a point whose z lies within the
            // river is not dry shore at x = -1.5 but is at x = -2.5.
            return !InsideRiver(point, min, max, inset);
        }
    }
}
