/*
 * Makes a rigidbody prop pickable through the interaction system. CanInteract checks the pickup
 * flag, carrier capacity, the network's held and broken state and the interactor's PropGrabber.
 * Interact then asks that grabber to Grab and reports a successful grab to the network component.
 * Local holders live in a list changed through AddHolder and RemoveHolder, while CarrierCount also
 * counts carriers the network reports. UnavailableReason gives the UI a refusal text, and Awake
 * prepares the body for smooth holding and attaches an impact-sound component if none is present.
 */
using System.Collections.Generic;
using MineRex.Core;
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Предмет, который можно взять: подойти, нажать «взять» — и он перед лицом, как в Phasmophobia;
    /// его можно бросить. Поднимают вдвоём, если у предмета MaxHolders 2.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public sealed class GrabbableProp : MonoBehaviour, IInteractable, IInteractionFeedback
    {
        [SerializeField] private string _prompt = "взять";

        [Tooltip("Сколько игроков могут держать одновременно")]
        [SerializeField, Min(1)] private int _maxHolders = 1;

        [Tooltip("Держать неподвижно в кадре (справа внизу), как в Phasmophobia, — без пружины и столкновений")]
        [SerializeField] private bool _holdInView;

        [SerializeField] private bool _vehicleCargo;

        private readonly List<PropGrabber> _holders = new();
        private Rigidbody _body;
        private Collider[] _colliders;
        private NetworkedPhysicsProp _network;

        public bool VehicleCargo { get => _vehicleCargo; set => _vehicleCargo = value; }

        [SerializeField] private bool _pickupAllowed = true;

        /// <summary>Можно ли поднять предмет: собственный флаг и отсутствие сетевой блокировки взаимодействия.</summary>
        public bool PickupAllowed { get => _pickupAllowed && (_network == null || !_network.InteractionLocked); set => _pickupAllowed = value; }

        public string Prompt => _prompt;
        public bool PreserveHeldItem => false;

        /// <summary>
        /// Causes are tested in priority order: broken first, then full or held by another, then
        /// the interactor's hands already busy; anything else falls back to a generic text, all via
        /// Loc.T keys.
        /// </summary>
        public string UnavailableReason(InteractionContext context)
        {
            if (_network != null && _network.IsBrokenNetworked)
                return Loc.T("interaction.broken");

            if (CarrierCount >= _maxHolders || (_network != null && _network.IsHeldByOther))
                return Loc.T("interaction.occupied");

            if (context.Interactor != null &&
                context.Interactor.TryGetComponent<PropGrabber>(out var grabber) &&
                grabber.IsHolding)
                return Loc.T("interaction.hands_full");

            return Loc.T("interaction.unavailable");
        }
        public int MaxHolders => _maxHolders;
        public bool HoldInView { get => _holdInView; set => _holdInView = value; }
        public IReadOnlyList<PropGrabber> Holders => _holders;
        public Rigidbody Body => _body;
        public IReadOnlyList<Collider> Colliders => _colliders;
        /// <summary>
        /// With a network component the larger of the local and networked counts wins, so a remote
        /// carrier missing from the local list still counts: 0 local and 1 networked gives 1.
        /// </summary>
        public int CarrierCount => _network != null ? Mathf.Max(_holders.Count, _network.NetworkCarrierCount) : _holders.Count;

        /// <summary>Предмет рассчитан на нескольких держащих.</summary>
        public bool IsSharedCarry => _maxHolders > 1;

        /// <summary>
        /// Предмет сейчас несут совместно через сеть.
        /// </summary>
        public bool IsCarriedViaServer => _network != null && _network.IsCarryingShared;

        public bool CanInteract(InteractionContext context)
        {
            // Capacity uses CarrierCount, so with MaxHolders 2 and one remote carrier a second
            // player can still join, but not a third.
            if (!PickupAllowed || CarrierCount >= _maxHolders || context.Interactor == null)
                return false;

            if (_network != null)
            {
                if (_network.IsHeldByOther || _network.IsBrokenNetworked)
                    return false;
            }

            // An interactor without a PropGrabber can never pick the prop up, and the grabber's
            // own CanGrab has the final say.
            return context.Interactor.TryGetComponent<PropGrabber>(out var grabber) && grabber.CanGrab(this);
        }

        public void Interact(InteractionContext context)
        {
            if (!context.Interactor.TryGetComponent<PropGrabber>(out var grabber)) return;
            // The network hears about the grab only after the local Grab succeeds, with the same
            // hit point.
            if (!grabber.Grab(this, context.HitPoint)) return;

            if (_network != null)
                _network.OnLocalGrab(grabber, context.HitPoint);
        }

        /// <summary>
        /// Only forwards the throw's velocity change to the network component; without one this
        /// does nothing.
        /// </summary>
        internal void NotifyThrown(Vector3 velocityChange)
        {
            if (_network != null)
                _network.OnLocalThrow(velocityChange);
        }

        /// <summary>Все держатели отпускают предмет.</summary>
        internal void ReleaseAllHolders()
        {
            // Release удаляет держателя из _holders (RemoveHolder) — обратный цикл, иначе пропуск держащего
            for (var i = _holders.Count - 1; i >= 0; i--)
                if (_holders[i] != null) _holders[i].Release();
        }

        internal void AddHolder(PropGrabber holder)
        {
            // Duplicates are ignored, so a holder appears in the list at most once.
            if (!_holders.Contains(holder)) _holders.Add(holder);
        }

        internal void RemoveHolder(PropGrabber holder)
        {
            _holders.Remove(holder);
        }

        private void Awake()
        {
            _body = GetComponent<Rigidbody>();
            // Держать в руке должно быть плавно при любой частоте кадра
            _body.interpolation = RigidbodyInterpolation.Interpolate;
            // Быстро брошенный предмет не должен проходить сквозь другие тела
            _body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            _colliders = GetComponentsInChildren<Collider>();
            TryGetComponent(out _network);

            // Звук ударов добавляется всем перетаскиваемым предметам
            if (!TryGetComponent<PropImpactSound>(out _))
                gameObject.AddComponent<PropImpactSound>();
        }

        /// <summary>
        /// Releasing here keeps holders from pointing at a destroyed prop; it also runs when
        /// BreakableProp destroys the object offline.
        /// </summary>
        private void OnDestroy()
        {
            ReleaseAllHolders();
        }
    }
}
