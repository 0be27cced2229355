using System;
using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Сохранённое состояние игрока: id, ник, число падений и место на сцене (позиция,
    /// поворот, время сохранения).
    /// </summary>
    [Serializable]
    public sealed class PlayerProfile
    {
        /// <summary>
        /// Setters turn null into empty strings, so readers never see null after assignment.
        /// </summary>
        [SerializeField] private string _id = string.Empty;
        [SerializeField] private string _name = string.Empty;
        [SerializeField] private int _falls;
        [SerializeField] private string _scene = string.Empty;
        [SerializeField] private Vector3 _position;
        [SerializeField] private float _yaw;
        [SerializeField] private long _savedAtUtcTicks;

        public string Id { get => _id; set => _id = value ?? string.Empty; }
        public string Name { get => _name; set => _name = value ?? string.Empty; }
        /// <summary>
        /// Negative fall counts are clamped to 0.
        /// </summary>
        public int Falls { get => _falls; set => _falls = Mathf.Max(0, value); }
        public string Scene { get => _scene; set => _scene = value ?? string.Empty; }
        public Vector3 Position { get => _position; set => _position = value; }
        public float Yaw { get => _yaw; set => _yaw = value; }

        /// <summary>Время сохранения в UTC; негодная отметка читается как минимальная дата.</summary>
        public DateTime SavedAtUtc
        {
            // Ticks of 0 or less, or beyond MaxValue (e.g. from a hand-edited file), give
            // DateTime.MinValue instead of throwing.
            get => new(HasValidTimestamp ? _savedAtUtcTicks : 0L, DateTimeKind.Utc);
            // Local time is converted to UTC before storing ticks.
            set => _savedAtUtcTicks = value.ToUniversalTime().Ticks;
        }

        /// <summary>
        /// Zero also means "never saved" for a fresh profile.
        /// </summary>
        private bool HasValidTimestamp => _savedAtUtcTicks > 0 && _savedAtUtcTicks <= DateTime.MaxValue.Ticks;

        /// <summary>Есть ли место для восстановления: сцена и годная отметка времени.</summary>
        public bool HasPlace => !string.IsNullOrEmpty(_scene) && HasValidTimestamp;
    }
}
