using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MineRex.Networking
{
    /// <summary>
    /// Точка спавна игрока: задаёт позицию и направление взгляда (forward трансформа).
    /// </summary>
    public sealed class PlayerSpawnPoint : MonoBehaviour
    {
        /// <summary>
        /// Index orders points and sets rotation order; equal indexes are allowed, their relative
        /// order is left to the sort.
        /// </summary>
        [SerializeField, Min(0)] private int _index;

        public int Index => _index;

        private void OnDrawGizmos()
        {
            Gizmos.color = Color.cyan;
            // Drawn 0.9 m up, roughly at body height, with a 0.8 m line along forward showing the
            // facing.
            Gizmos.DrawWireSphere(transform.position + Vector3.up * 0.9f, 0.4f);
            Gizmos.DrawLine(
                transform.position + Vector3.up * 0.9f,
                transform.position + Vector3.up * 0.9f + transform.forward * 0.8f);
        }
    }

    public static class PlayerSpawnPoints
    {
        /// <summary>Точки спавна в сцене по порядку индексов.</summary>
        public static List<PlayerSpawnPoint> InScene(Scene scene)
        {
            // Inactive points are not found, so a disabled spawn point is skipped.
            return Object.FindObjectsByType<PlayerSpawnPoint>(FindObjectsSortMode.None)
                .Where(p => p.gameObject.scene == scene)
                .OrderBy(p => p.Index)
                .ToList();
        }

        /// <summary>Точка для игрока с номером playerNumber (i-й по счёту входа); null - нет точек в сцене.</summary>
        public static PlayerSpawnPoint Pick(IReadOnlyList<PlayerSpawnPoint> points, int playerNumber)
        {
            if (points == null || points.Count == 0)
            {
                return null;
            }

            // Example: playerNumber 5 with 3 points returns points[2].
            return points[SpawnMath.PointIndex(playerNumber, points.Count)];
        }
    }

    /// <summary>Чистая математика спавна - вынесена ради тестов (чистый C#, FishNet-зависимостей нет).</summary>
    public static class SpawnMath
    {
        /// <summary>Точка игрока по кругу в порядке входа; -1 - точек нет.</summary>
        public static int PointIndex(int playerNumber, int pointCount)
        {
            if (pointCount <= 0)
            {
                return -1;
            }

            // Negative numbers map to point 0 rather than to a negative remainder.
            return playerNumber >= 0 ? playerNumber % pointCount : 0;
        }
    }
}
