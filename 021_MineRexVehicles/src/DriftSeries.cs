/*
 * Scores a drift run tick by tick: while sliding, it accrues points scaled by a multiplier that
 * grows with slide time, by speed and by angle. Once sliding has stopped for DriftGrace seconds,
 * it banks the floored points and updates Best. Cancel discards any unbanked points.
 */
using UnityEngine;
namespace MineRex.Vehicles
{
    public sealed class DriftSeries
    {
        public float Points { get; private set; }
        public int Multiplier { get; private set; } = 1;
        public int Banked { get; private set; }
        public int Best { get; private set; }
        public bool Sliding { get; private set; }
        private float _gap, _time;
        public void Tick(float speed, float angle, bool grounded, float seconds, VehicleConfig config)
        {
            if (seconds <= 0f || float.IsNaN(speed) || float.IsInfinity(speed) || float.IsNaN(angle)) { Cancel(); return; }
            Sliding = grounded && speed >= config.DriftMinSpeed && angle >= config.DriftMinAngle && angle <= config.DriftMaxAngle;
            if (Sliding)
            {
                _gap = 0f; _time += seconds;
                Multiplier = Mathf.Min(config.DriftMaxMultiplier, 1 + Mathf.FloorToInt(_time / config.DriftMultiplierSeconds));
                // The speed factor runs from 1 to 3 times DriftMinSpeed, and the angle factor is
                // the angle as a fraction of DriftMaxAngle.
                Points += config.DriftPointsPerSecond * seconds * Multiplier * Mathf.Clamp(speed / config.DriftMinSpeed, 1f, 3f) * Mathf.InverseLerp(0f, config.DriftMaxAngle, angle);
                return;
            }
            if (Points <= 0f) return;
            _gap += seconds;
            // Resuming a slide within the grace keeps _time, so the multiplier continues instead
            // of restarting at one.
            if (_gap < config.DriftGrace) return;
            int award = Mathf.FloorToInt(Points); Banked += award; Best = Mathf.Max(Best, award); Cancel();
        }
        public void Cancel() { Points = 0f; _gap = 0f; _time = 0f; Multiplier = 1; Sliding = false; }
    }
}
