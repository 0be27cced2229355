/*
 * ShamanNavigation adds its baked NavMeshData to the global navmesh while enabled, in edit mode
 * too, and removes it when disabled. ShamanNoiseSource reports each collision's impulse strength
 * and position to the enclosing location's game.
 */
using UnityEngine;
using UnityEngine.AI;

namespace MineRex.Activities.Shamans
{
    [ExecuteAlways]
    public sealed class ShamanNavigation : MonoBehaviour
    {
        [SerializeField] private NavMeshData _data;
        private NavMeshDataInstance _instance;

        public void Configure(NavMeshData data) { _data = data; }

        /// <summary>
        /// The validity check stops a second enable from adding the same data twice.
        /// </summary>
        void OnEnable() { if (_data != null && !_instance.valid) _instance = NavMesh.AddNavMeshData(_data); }
        void OnDisable() { if (_instance.valid) _instance.Remove(); }
    }

    public sealed class ShamanNoiseSource : MonoBehaviour
    {
        ShamanLocation _location;
        void Awake()
        {
            _location = GetComponentInParent<ShamanLocation>();
        }

        void OnCollisionEnter(Collision collision)
        {
            // Collisions are reported only while the object sits under a location that has a game
            // attached.
            if (_location != null && _location.Game != null) _location.Game.ReportFolkloreImpact(transform.position, collision.impulse.magnitude);
        }
    }
}
