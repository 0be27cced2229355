using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Предмет в движении, задевший другое тело, передаёт получателю импульс удара.
    ///
    /// В сети удар считает только тот, у кого авторитет над предметом, чтобы одно столкновение
    /// не дало урон несколько раз.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class ImpactDealer : MonoBehaviour
    {
        private Rigidbody _body;
        private Vector3 _velocityBeforeHit;
        private NetworkedPhysicsProp _network;

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            TryGetComponent(out _network);
        }

        // Скорость фиксируется до резолва: после отскока у тела уже другая
        private void FixedUpdate()
        {
            // Read in OnCollisionEnter, which runs after the contact is resolved.
            _velocityBeforeHit = _body.linearVelocity;
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Without authority nothing is sent, so one collision does not hit several times.
            if (_network != null && !_network.HasAuthority) return;

            // Searches the parents, so hitting a child collider still reaches a receiver higher
            // up.
            var receiver = collision.collider.GetComponentInParent<IImpactReceiver>();
            if (receiver == null) return;

            // Without contacts, the receiver's position stands in as the hit point.
            var point = collision.contactCount > 0 ? collision.GetContact(0).point : ((Component)receiver).transform.position;
            var impulse = ImpactMath.ImpactImpulse(_velocityBeforeHit, _body.mass, point - _body.worldCenterOfMass);

            // A zero impulse means the prop was not moving towards the target, so nothing is sent.
            if (impulse != Vector3.zero)
                receiver.ReceiveImpact(impulse);
        }
    }
}
