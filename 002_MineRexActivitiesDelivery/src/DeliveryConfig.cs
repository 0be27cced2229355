/*
 * Holds the tunable numbers of the delivery activity as a ScriptableObject asset made from the
 * editor menu, and derives the cargo bay box and its grid of cargo slots from them. The Min
 * attributes keep each value at or above its floor in the inspector. DeliveryRules reads the point
 * rates, and the HUD reads the receipt and pull timing.
 */
using UnityEngine;

namespace MineRex.Activities.Delivery
{
    [CreateAssetMenu(menuName = "MineRex/Activities/Delivery Config", fileName = "DeliveryConfig")]
    public sealed class DeliveryConfig : ScriptableObject
    {
        [Tooltip("Очки команды за каждую целую коробку у получателя")]
        [SerializeField, Min(0f)] private float _pointsPerBox = 10f;
        [Tooltip("Всё довезли (или больше нечего везти) раньше — очки за каждую оставшуюся секунду")]
        [SerializeField, Min(0f)] private float _pointsPerSecondLeft = 0.2f;
        [SerializeField, Min(1f)] private float _safeRoadDistance = 7f;
        [SerializeField, Min(5f)] private float _fallRecoveryDepth = 24f;
        [SerializeField, Min(1f)] private float _recoveryCooldown = 15f;
        [SerializeField, Min(5f)] private float _routeGateRadius = 18f;
        [SerializeField, Min(0.1f)] private float _receiptSeconds = 4f;
        /// <summary>
        /// Both vectors are in the van's local space; the size is the full box size, not its half
        /// extents.
        /// </summary>
        [SerializeField] private Vector3 _cargoBayCenter = new(0f, 1.25f, -0.9f);
        [SerializeField] private Vector3 _cargoBaySize = new(1.85f, 1.9f, 2.1f);
        [SerializeField, Min(0.1f)] private float _cargoReach = 5f;
        [SerializeField, Min(0f)] private float _loadingMaxSpeed = 1.2f;
        [SerializeField, Min(0.1f)] private float _cargoRequestCooldown = 0.5f;
        [SerializeField, Min(0.1f)] private float _pullReach = 7f;
        [SerializeField, Min(0.1f)] private float _pullMinDistance = 2f;
        [SerializeField, Min(0.1f)] private float _pullAcceleration = 3.5f;
        [SerializeField, Min(0.1f)] private float _pullMaxSpeed = 3f;
        [SerializeField, Min(0.1f)] private float _pullHeartbeat = 0.15f;
        [SerializeField, Min(0.1f)] private float _pullTimeout = 0.65f;
        [SerializeField, Min(0f)] private float _pullUprightAcceleration = 1.2f;
        [SerializeField, Min(1)] private int _cargoColumns = 2;
        [SerializeField, Min(1)] private int _cargoRows = 3;
        [SerializeField, Min(0f)] private float _loadingSettleTime = 0.5f;
        [SerializeField, Min(0.05f)] private float _cargoMotionSampleSeconds = 0.25f;
        /// <summary>
        /// Has no Min guard and no default, so it can be left unassigned.
        /// </summary>
        [SerializeField] private Material _pullRopeMaterial;

        public float SafeRoadDistance => _safeRoadDistance;
        public float FallRecoveryDepth => _fallRecoveryDepth;
        public float RecoveryCooldown => _recoveryCooldown;
        public float RouteGateRadius => _routeGateRadius;
        public float ReceiptSeconds => _receiptSeconds;
        /// <summary>
        /// A new Bounds is built on every read, so CargoSlot rebuilds it several times per call.
        /// </summary>
        public Bounds CargoBay => new(_cargoBayCenter, _cargoBaySize);
        /// <summary>
        /// The slot index fills columns first: column is slot % columns and row is slot / columns,
        /// and each slot lands at the centre of its cell, from min x and from max z toward min z.
        /// With the defaults, bay min x is -0.925 and max z is 0.15, and slot 3 gives column 1, row
        /// 1: x = -0.925 + 1.85 * 0.75 = 0.4625, z = 0.15 - 2.1 * 0.5 = -0.9, y = 1.25. Indices at
        /// or above CargoSlots fall behind the bay's min z.
        /// </summary>
        public Vector3 CargoSlot(int slot) => new(
            CargoBay.min.x + CargoBay.size.x * (((float)(slot % _cargoColumns) + 0.5f) / _cargoColumns),
            CargoBay.center.y,
            CargoBay.max.z - CargoBay.size.z * (((float)(slot / _cargoColumns) + 0.5f) / _cargoRows));
        /// <summary>
        /// With the defaults this gives 2 * 3 = 6 slots.
        /// </summary>
        public int CargoSlots => _cargoColumns * _cargoRows;
        public float CargoReach => _cargoReach;
        public float LoadingMaxSpeed => _loadingMaxSpeed;
        public float CargoRequestCooldown => _cargoRequestCooldown;
        public float LoadingSettleTime => _loadingSettleTime;
        public float CargoMotionSampleSeconds => _cargoMotionSampleSeconds;
        public float PullReach => _pullReach;
        public float PullMinDistance => _pullMinDistance;
        public float PullAcceleration => _pullAcceleration;
        public float PullMaxSpeed => _pullMaxSpeed;
        public float PullHeartbeat => _pullHeartbeat;
        public float PullTimeout => _pullTimeout;
        public float PullUprightAcceleration => _pullUprightAcceleration;
        public Material PullRopeMaterial => _pullRopeMaterial;
        // Баллы за результат — формула рядом с активностью, а не в общем scoring-е
        public float PointsPerBox => _pointsPerBox;
        public float PointsPerSecondLeft => _pointsPerSecondLeft;
    }
}
