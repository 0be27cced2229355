/*
 * Holds a named axis-aligned box given by its min and max corners, serializable for the inspector,
 * with its center and size derived on read.
 */
using System;
using UnityEngine;

namespace MineRex.World
{
    /// <summary>
    /// Область мира: AABB по углам min/max.
    /// </summary>
    [Serializable]
    public sealed class WorldZone
    {
        [SerializeField] private string _name = string.Empty;
        [SerializeField] private Vector3 _min;
        [SerializeField] private Vector3 _max;

        public WorldZone(string name, Vector3 min, Vector3 max)
        {
            _name = name;
            _min = min;
            _max = max;
        }

        public string Name => _name;
        public Vector3 Min => _min;
        public Vector3 Max => _max;
        /// <summary>
        /// Example: min (0, 0, 0) and max (10, 4, 20) give center (5, 2, 10) and size (10, 4, 20).
        /// </summary>
        public Vector3 Center => (_min + _max) * 0.5f;
        public Vector3 Size => _max - _min;
    }
}
