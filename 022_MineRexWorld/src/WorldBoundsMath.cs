/*
 * Box tests over zones given by Min and Max corners. Slack widens every side and a negative value
 * narrows it. List searches return the first matching zone in list order.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.World
{
    // Чистая геометрия границ — без обращений к объектам Unity.
    public static class WorldBoundsMath
    {
        public static bool Contains(WorldZone zone, Vector3 point, float slack = 0f)
        {
            // Bounds are inclusive on every side; a null zone contains nothing.
            return zone != null
                && point.x >= zone.Min.x - slack && point.x <= zone.Max.x + slack
                && point.y >= zone.Min.y - slack && point.y <= zone.Max.y + slack
                && point.z >= zone.Min.z - slack && point.z <= zone.Max.z + slack;
        }

        public static WorldZone Find(IReadOnlyList<WorldZone> zones, Vector3 point, float slack = 0f)
        {
            if (zones == null)
            {
                return null;
            }

            // Null entries in the list are passed over, since Contains rejects them.
            for (int i = 0; i < zones.Count; i++)
            {
                if (Contains(zones[i], point, slack))
                {
                    return zones[i];
                }
            }

            return null;
        }

        // Нет ни одной области — проверка выключена, мир без границ.
        public static bool IsOutside(IReadOnlyList<WorldZone> zones, Vector3 point, float slack)
        {
            if (zones == null || zones.Count == 0)
            {
                return false;
            }

            return Find(zones, point, slack) == null;
        }

        public static bool IsSafe(IReadOnlyList<WorldZone> zones, Vector3 point, float inset)
        {
            // Negative slack shrinks the box: a zone from 0 to 10 with inset 3 accepts only 3 to 7
            // on each axis. With no zones, nothing is safe.
            return Find(zones, point, -inset) != null;
        }
    }
}
