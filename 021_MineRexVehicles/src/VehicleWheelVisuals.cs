/*
 * Rolls and steers visible wheel pivots from how far each pivot actually moved since the previous
 * frame. ResetTravel records starting positions. Each LateUpdate projects the frame's displacement
 * onto the wheel's steered forward and turns it into a rolling angle, and front wheels also take
 * the vehicle's steer angle.
 */
using UnityEngine;

namespace MineRex.Vehicles
{
    /// Этот компонент крутит только заранее подвешенные поворотные
    /// узлы видимых колёс.
    public sealed class VehicleWheelVisuals : MonoBehaviour
    {
        [SerializeField] private Transform[] _pivots = new Transform[0];
        [SerializeField] private bool[] _front = new bool[0];
        [SerializeField] private float[] _radii = new float[0];
        private Vector3[] _previous;
        private float[] _angles;
        private Vehicle _vehicle;

        public Transform[] Pivots => _pivots;

        public void Configure(Transform[] pivots, bool[] front, float[] radii)
        {
            _pivots = pivots; _front = front; _radii = radii; ResetTravel();
        }

        private void OnEnable() => ResetTravel();

        private void ResetTravel()
        {
            _vehicle = GetComponent<Vehicle>();
            _previous = new Vector3[_pivots.Length];
            _angles = new float[_pivots.Length];
            for (int i = 0; i < _pivots.Length; i++)
                if (_pivots[i] != null) _previous[i] = _pivots[i].position;
        }

        private void LateUpdate() => Tick();

        internal void Tick()
        {
            for (int i = 0; i < _pivots.Length; i++)
            {
                var wheel = _pivots[i];
                // Pivots without a matching front flag or radius are left untouched.
                if (wheel == null || i >= _front.Length || i >= _radii.Length) continue;
                float steer = _front[i] && _vehicle != null ? _vehicle.SteerAngle : 0f;
                var steerRotation = Quaternion.Euler(0f, steer, 0f);
                Vector3 delta = wheel.position - _previous[i];
                _previous[i] = wheel.position;
                // A move of 5 m or more in one frame (squared length 25), such as a teleport, only
                // updates the reference position and adds no spin.
                if (delta.sqrMagnitude < 25f)
                {
                    float travel = Vector3.Dot(delta, transform.rotation * steerRotation * Vector3.forward);
                    // Distance over radius gives radians, so 0.1 m at radius 0.35 adds about 16.4
                    // degrees. The radius is floored at 0.05 and the angle is kept within 0 to
                    // 360.
                    _angles[i] = Mathf.Repeat(
                        _angles[i] + travel / Mathf.Max(0.05f, _radii[i]) * Mathf.Rad2Deg, 360f);
                }
                wheel.localRotation = steerRotation * Quaternion.Euler(_angles[i], 0f, 0f);
            }
        }
    }
}
