/*
 * A physics shovel that turns a fast enough hit on an ExcavationCell into a RequestShovel call on
 * its site. It only does this on the peer that holds authority over its spawned networked prop,
 * and it passes the cell index and its own NetworkObject. The site must be set first, through
 * Configure or the serialized field.
 */
using FishNet.Object;
using UnityEngine;
using MineRex.Interaction;

namespace MineRex.Activities.Excavation
{
    /// <summary>
    /// 刨挖用的铲子。
    /// 铲子是网络 prop，碰到地块时把刨挖请求上报给活动，不自己结算。
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class ExcavationShovel : MonoBehaviour
    {
        /// <summary>铲子所属的发掘活动。</summary>
        [SerializeField] private ExcavationActivity _site;

        private NetworkedPhysicsProp _network;
        private NetworkObject _networkObject;

        /// <summary>由活动交接所属的发掘现场。</summary>
        public void Configure(ExcavationActivity site)
        {
            _site = site;
        }

        private void Awake()
        {
            // A missing component leaves its field null, and OnCollisionEnter then returns early.
            TryGetComponent(out _network);
            TryGetComponent(out _networkObject);
        }

        /// <summary>碰到地块且撞击速度够大时，向活动上报一次刨挖。</summary>
        private void OnCollisionEnter(Collision collision)
        {
            // Peers without authority, and props not yet spawned, ignore the collision.
            if (_site == null || _site.Config == null || _network == null
                || !_network.IsNetworkSpawned || !_network.HasAuthority)
            {
                return;
            }
            if (!collision.collider.TryGetComponent<ExcavationCell>(out var cell))
            {
                return;
            }
            // Light touches below the configured speed do not count as a stroke.
            if (collision.relativeVelocity.magnitude < _site.Config.ShovelMinSpeed)
            {
                return;
            }
            _site.RequestShovel(cell.Index, _networkObject);
        }
    }
}
