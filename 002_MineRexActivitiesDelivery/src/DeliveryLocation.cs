/*
 * Registers each enabled delivery location in a static list so the activity can find one by scene
 * name. Each location exposes the van, the cargo and their start points, the destination box, the
 * road polyline and the route gates. DistanceAlongRoad measures progress along the polyline, and
 * PassedDistance reads the stored distance of passed gates.
 */
using System.Collections.Generic;
using MineRex.Interaction;
using MineRex.Vehicles;
using UnityEngine;

namespace MineRex.Activities.Delivery
{
    public sealed class DeliveryLocation : MonoBehaviour
    {
        /// <summary>
        /// Filled in OnEnable and emptied in OnDisable; Find skips destroyed entries through the
        /// null check.
        /// </summary>
        private static readonly List<DeliveryLocation> Loaded = new();
        [SerializeField] private Vehicle _van;
        [SerializeField] private Transform _vanStart;
        [SerializeField] private NetworkedPhysicsProp[] _cargo;
        [SerializeField] private Transform[] _cargoStart;
        [SerializeField] private BoxCollider _destination;
        [SerializeField] private Transform[] _roadPoints;
        [SerializeField] private Transform[] _routeGates = System.Array.Empty<Transform>();
        [SerializeField] private float[] _gateDistances = System.Array.Empty<float>();
        [SerializeField] private float _routeLength;

        public Vehicle Van => _van;
        public Transform VanStart => _vanStart;
        public NetworkedPhysicsProp[] Cargo => _cargo;
        public Transform[] CargoStart => _cargoStart;
        public BoxCollider Destination => _destination;
        public IReadOnlyList<Transform> RoadPoints => _roadPoints;
        public IReadOnlyList<Transform> RouteGates => _routeGates;
        public float RouteLength => _routeLength;
        /// <summary>
        /// The count is of gates passed, so index count - 1 is read; with distances 1.2 and 3.5,
        /// PassedDistance(2) is 3.5, while PassedDistance(3) and PassedDistance(0) are 0.
        /// </summary>
        public float PassedDistance(int count) => count > 0 && _gateDistances.Length >= count ? _gateDistances[count - 1] : 0f;

        /// <summary>
        /// Projects the position onto each segment, keeps the nearest one by squared distance, and
        /// returns the length of the road before it plus the part of that segment up to the
        /// projection. With points (0,0,0), (10,0,0), (10,0,10) and position (10,0,4), the second
        /// segment wins with t = 0.4, giving 10 + 4 = 14. Fewer than two points give 0, and ties
        /// keep the earlier segment.
        /// </summary>
        public float DistanceAlongRoad(Vector3 position)
        {
            var total = 0f;
            var best = float.PositiveInfinity;
            var progress = 0f;
            for (var i = 1; i < _roadPoints.Length; i++)
            {
                var a = _roadPoints[i - 1].position;
                var segment = _roadPoints[i].position - a;
                var length = segment.magnitude;
                // A zero-length segment gets t = 0, which avoids dividing by zero.
                var t = length > 0f ? Mathf.Clamp01(Vector3.Dot(position - a, segment) / segment.sqrMagnitude) : 0f;
                var distance = (position - a - segment * t).sqrMagnitude;
                if (distance < best) { best = distance; progress = total + length * t; }
                total += length;
            }
            return progress;
        }
        private void OnEnable() => Loaded.Add(this);
        private void OnDisable() => Loaded.Remove(this);

        public static DeliveryLocation Find(string scene)
        {
            // Returns the first match in registration order, or null when no loaded location is in
            // that scene.
            foreach (var location in Loaded)
                if (location != null && location.gameObject.scene.name == scene)
                    return location;
            return null;
        }
    }
}
