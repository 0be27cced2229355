/*
 * Holds door tuning read by VehicleDoors: reach from the player to a leaf collider, per-door
 * toggle cooldown in seconds, and swing speed in degrees per second, each with an inspector
 * minimum.
 */
using UnityEngine;
namespace MineRex.Vehicles
{
    /// <summary>Tuning for vehicle doors; the server stays the authority on closing.</summary>
    [CreateAssetMenu(fileName = "VehicleDoorsConfig", menuName = "MineRex/Vehicles/Doors Config")]
    public sealed class VehicleDoorsConfig : ScriptableObject
    {
        [SerializeField, Min(0.1f)] float _reach = 3.2f;
        [SerializeField, Min(0.1f)] float _cooldown = 0.45f;
        [SerializeField, Min(1f)] float _degreesPerSecond = 140f;
        public float Reach => _reach; public float Cooldown => _cooldown; public float DegreesPerSecond => _degreesPerSecond;
    }
}
