/*
 * Keeps a shared list of enabled arenas so other code can find the arena of a scene by its name,
 * and gives out world-space poses for participants and spectators. OnEnable and OnDisable add and
 * remove the instance from that static list, and TryFind scans it. Both pose lookups wrap the
 * index by the number of points and fall back to the arena's own transform when there are no
 * points or a slot is empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities
{
    /// <summary>Арена активности: точки появления участников и зрителей.</summary>
    public sealed class ActivityArena : MonoBehaviour
    {
        [Tooltip("Точки появления участников (по кругу)")]
        [SerializeField] private Transform[] _spawnPoints = new Transform[0];

        [Tooltip("Где стоят зрители (5.7b); пусто — как участники")]
        [SerializeField] private Transform[] _spectatorPoints = new Transform[0];

        /// <summary>
        /// Shared by every arena. It holds only currently enabled instances, in the order they were
        /// enabled.
        /// </summary>
        private static readonly List<ActivityArena> Loaded = new List<ActivityArena>();

        /// <summary>Имя сцены, в которой лежит арена.</summary>
        public string SceneName => gameObject.scene.name;

        // Позы — мировые; без точек — поза самой арены.
        public Pose SpawnPose(int index)
        {
            // The index wraps, and negative indices count like positive ones. For example, with 3
            // points, index -4 gives Abs 4 % 3 = 1.
            var point = _spawnPoints.Length == 0
                ? null
                : _spawnPoints[Mathf.Abs(index) % _spawnPoints.Length];
            var transform = point != null ? point : base.transform;
            return new Pose(transform.position, transform.rotation);
        }

        public Pose SpectatorPose(int index)
        {
            if (_spectatorPoints.Length == 0)
            {
                // With no spectator points, spectators take spawn points counted from the end. For
                // example, with 4 spawn points, index 0 gives 3 and index 1 gives 2. Max(1, …)
                // avoids a modulo by zero when there are no spawn points; the result -1 is then
                // clamped to 0, and SpawnPose falls back to the arena's own pose.
                return SpawnPose(Mathf.Max(0, _spawnPoints.Length - 1 - Mathf.Abs(index) % Mathf.Max(1, _spawnPoints.Length)));
            }
            var point = _spectatorPoints[Mathf.Abs(index) % _spectatorPoints.Length];
            var transform = point != null ? point : base.transform;
            return new Pose(transform.position, transform.rotation);
        }

        public void Configure(Transform[] spawnPoints)
        {
            // Null becomes an empty array, so the pose lookups still see a length and fall back to
            // the arena pose.
            _spawnPoints = spawnPoints ?? new Transform[0];
        }

        public static bool TryFind(string sceneName, out ActivityArena arena)
        {
            foreach (var a in Loaded)
            {
                // Destroyed entries are skipped. When two arenas share a scene, the one enabled
                // first is returned.
                if (a != null && a.SceneName == sceneName)
                {
                    arena = a;
                    return true;
                }
            }
            arena = null;
            return false;
        }

        private void OnEnable()
        {
            Loaded.Add(this);
        }

        private void OnDisable()
        {
            Loaded.Remove(this);
        }
    }
}
