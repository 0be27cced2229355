/*
 * Describes one item in a location, with an item id, a category, an optional shaman tool id and a
 * heavy flag. Only shaman tools and the thermos count as van equipment, and only van equipment may
 * be picked up. The position and rotation from `Awake` become its home, which `ResetHome` and the
 * pockets return it to.
 */
using MineRex.Core;
using MineRex.Interaction;
using FishNet.Object;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    /// <summary>Предмет на участке: подношение, прибор шамана или просто вещь.</summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class ShamanProp : MonoBehaviour
    {
        [Tooltip("id предмета: подношения (bowl, blanket, ribbon, toy, pillow, broom) и прочее")]
        [SerializeField] private string _itemId = string.Empty;
        [Tooltip("Категория для улики «беспорядок»: socks, dishes, shoes, pillow, other")]
        [SerializeField] private string _category = "other";
        [Tooltip("Прибор шамана (flour, bell, mirror, incense, drum); пусто — не прибор")]
        [SerializeField] private string _toolId = string.Empty;
        [SerializeField] private bool _heavy;

        private Rigidbody _body;
        private Vector3 _homePosition;
        private Quaternion _homeRotation;

        public string ItemId => _itemId;
        public string Category => _category;
        public string ToolId => _toolId;
        public bool IsTool => !string.IsNullOrEmpty(_toolId);
        public bool IsHeavy => _heavy;
        /// <summary>
        /// The only non-tool item that counts as van equipment is "thermos".
        /// </summary>
        public bool IsVanEquipment => IsTool || ItemId == "thermos";
        public Rigidbody Body => _body;
        internal Vector3 HomePosition => _homePosition;
        internal Quaternion HomeRotation => _homeRotation;

        public void Configure(string itemId, string category, string toolId, bool heavy)
        {
            // Null ids become empty, and an empty category falls back to "other".
            _itemId = itemId ?? string.Empty;
            _category = string.IsNullOrEmpty(category) ? "other" : category;
            _toolId = toolId ?? string.Empty;
            _heavy = heavy;
            UpdatePickupPermission();
        }

        /// <summary>
        /// Snaps the body and transform back to the pose captured in `Awake`, with all motion
        /// cleared.
        /// </summary>
        public void ResetHome()
        {
            if (_body == null) return;
            _body.linearVelocity = Vector3.zero;
            _body.angularVelocity = Vector3.zero;
            _body.position = _homePosition;
            _body.rotation = _homeRotation;
            transform.SetPositionAndRotation(_homePosition, _homeRotation);
        }

        private void UpdatePickupPermission()
        {
            if (TryGetComponent(out GrabbableProp prop))
            {
                // Non-equipment cannot be picked up; heavy equipment can be picked up but is not
                // held in view.
                prop.PickupAllowed = IsVanEquipment;
                prop.HoldInView = IsVanEquipment && !_heavy;
            }
        }

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            if (TryGetComponent(out NetworkedPhysicsProp n)) Network = n;
            UpdatePickupPermission();
            // Home pose is taken once here, so a later `Configure` does not move it.
            _homePosition = transform.position;
            if (GetComponent<ShamanNoiseSource>() == null)
                gameObject.AddComponent<ShamanNoiseSource>();

            _homeRotation = transform.rotation;
        }

        internal Interaction.NetworkedPhysicsProp Network { get; private set; }
        /// <summary>
        /// Counts as held while the networked prop is spawned and has a valid owner.
        /// </summary>
        public bool IsHeld => Network != null && Network.IsNetworkSpawned && Network.Owner.IsValid;
    }
}
