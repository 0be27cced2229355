/*
 * Keeps players inside a set of box zones on the server. Every enabled component adds its zones to
 * one static list, which the static queries read. Only the first enabled component runs the timed
 * check. For each connected client with a player avatar, the check records the latest position
 * well inside a zone as a safe point, and teleports a player found beyond the slack back to that
 * point.
 */
using System.Collections.Generic;
using FishNet;
using UnityEngine;

namespace MineRex.World
{
    // Границы мира: никто не улетит и не провалится сквозь «пол». Сервер раз в
    // check interval проверяет каждого игрока; вылетевших возвращает в последнюю
    // безопасную точку. Проверку ведёт первый активный компонент — в одиночной
    // игре сервер внутри процесса, проверка выполняется и там.
    public sealed class WorldBounds : MonoBehaviour
    {
        [SerializeField] private List<WorldZone> _zones = new List<WorldZone>();

        [Tooltip("Как часто сервер проверяет игроков, с")]
        [SerializeField, Min(0.1f)] private float _checkInterval = 0.5f;

        [Tooltip("Запас за границей области, после которого игрок считается " +
                 "вылетевшим, м (стены стоят внутри запаса)")]
        [SerializeField, Min(0f)] private float _outsideSlack = 4f;

        [Tooltip("Безопасная точка — не ближе этого к стенам, полу и потолку " +
                 "области, м")]
        [SerializeField, Min(0f)] private float _safeInset = 3f;

        /// <summary>
        /// Enabled components in enable order; the first one checks the players.
        /// </summary>
        private static readonly List<WorldBounds> Active = new List<WorldBounds>();
        /// <summary>
        /// Zones of all enabled components, rebuilt whenever one is enabled, disabled or given new
        /// zones.
        /// </summary>
        private static readonly List<WorldZone> AllZones = new List<WorldZone>();

        /// <summary>
        /// Last safe position per client id, overwritten on each safe check.
        /// </summary>
        private readonly Dictionary<int, Vector3> _safePoints = new Dictionary<int, Vector3>();

        private float _nextCheck;

        public IReadOnlyList<WorldZone> Zones => _zones;
        public float OutsideSlack => _outsideSlack;
        public static int Rescues { get; private set; }

        // Замена областей; у активного компонента общий список пересобирается.
        public void SetZones(IEnumerable<WorldZone> zones, float outsideSlack, float safeInset)
        {
            // Copies the sequence, so later changes to the caller's collection have no effect. An
            // inactive component picks up the new zones in OnEnable.
            _zones = new List<WorldZone>(zones);
            _outsideSlack = outsideSlack;
            _safeInset = safeInset;

            if (Active.Contains(this))
            {
                RebuildAllZones();
            }
        }

        public static bool IsInsideAny(Vector3 point, float slack)
        {
            return !WorldBoundsMath.IsOutside(AllZones, point, slack);
        }

        public static WorldZone FindZone(Vector3 point, float slack)
        {
            return WorldBoundsMath.Find(AllZones, point, slack);
        }

        private void OnEnable()
        {
            Active.Add(this);
            RebuildAllZones();
        }

        private void OnDisable()
        {
            Active.Remove(this);
            RebuildAllZones();
        }

        private static void RebuildAllZones()
        {
            AllZones.Clear();
            foreach (WorldBounds bounds in Active)
            {
                AllZones.AddRange(bounds._zones);
            }
        }

        private void Update()
        {
            if (Time.time < _nextCheck
                || Active.Count == 0
                || Active[0] != this
                || !InstanceFinder.IsServerStarted)
            {
                return;
            }

            // Checks are spaced by the interval, for example every 0.5 s, not run every frame.
            _nextCheck = Time.time + _checkInterval;

            foreach (var entry in InstanceFinder.ServerManager.Clients)
            {
                FishNet.Connection.NetworkConnection connection = entry.Value;
                // Clients without a spawned first object, or without an avatar component on it,
                // are skipped.
                if (connection.FirstObject == null
                    || !connection.FirstObject.TryGetComponent(
                        out Networking.IPlayerAvatar avatar))
                {
                    continue;
                }

                Check(entry.Key, avatar);
            }
        }

        private void Check(int clientId, Networking.IPlayerAvatar avatar)
        {
            Vector3 position = avatar.Position;

            // Example with a zone floor at y 0, slack 4 and inset 3: y -3 still counts as inside,
            // y -5 is outside, and y 2 is inside but not recorded as safe.
            if (!WorldBoundsMath.IsOutside(AllZones, position, _outsideSlack))
            {
                if (WorldBoundsMath.IsSafe(AllZones, position, _safeInset))
                {
                    _safePoints[clientId] = position;
                }

                return;
            }

            // There is no teleport without a recorded point, or when that point no longer lies in
            // any zone, for example after the zones were replaced.
            if (!_safePoints.TryGetValue(clientId, out Vector3 safe)
                || !WorldBoundsMath.IsSafe(AllZones, safe, 0f))
            {
                return;
            }

            // Rotation is reset to identity along with the position.
            avatar.ServerTeleport(safe, Quaternion.identity);
            // Counts rescues across all components and clients.
            Rescues++;
            Debug.LogWarning($"[WorldBounds] Игрок #{clientId} вылетел за границы ({position})" +
                             $" — возвращён в {safe}.");
        }
    }
}
