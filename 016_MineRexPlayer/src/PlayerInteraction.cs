#nullable disable

using MineRex.Interaction;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Подъём и бросок предметов игроком: кнопка взаимодействия берёт предмет или отпускает удерживаемый,
    /// кнопка броска бросает его, падение роняет груз.
    /// Только ввод и состояние: выбором цели ведает <see cref="Interactor"/>, удержанием <see cref="PropGrabber"/>,
    /// скорость и поводок передаются PlayerMovement.
    /// </summary>
    public sealed class PlayerInteraction : MonoBehaviour
    {
        [SerializeField] private PlayerInputReader _input;
        [SerializeField] private Interactor _interactor;
        [SerializeField] private RagdollController _ragdoll;
        [SerializeField] private PropGrabber _grabber;
        [SerializeField] private PlayerMovement _movement;

        private void OnEnable()
        {
            if (_input != null) { _input.InteractPressed += OnInteractPressed; _input.ThrowPressed += OnThrowPressed; }
            if (_ragdoll != null) _ragdoll.KnockedDown += OnKnockedDown;
        }

        private void OnDisable()
        {
            if (_input != null) { _input.InteractPressed -= OnInteractPressed; _input.ThrowPressed -= OnThrowPressed; }
            if (_ragdoll != null) _ragdoll.KnockedDown -= OnKnockedDown;
            // If targeting were left on, a disabled player would keep picking targets.
            if (_interactor != null) _interactor.Active = false;
        }

        private void Update()
        {
            var holding = IsHolding;
            // С предметом в руках цель выбирается, только если предмет удерживается в кадре.
            if (_interactor != null) _interactor.Active = !IsDown && (!holding || _grabber.IsHoldingInView);
            if (_movement != null)
            {
                // With no grabber the multiplier is reset to 1, so a slowdown from carrying cannot
                // stick.
                _movement.SpeedMultiplier = _grabber != null ? _grabber.CarrySpeedMultiplier : 1f;
                // Поводок удерживаемого предмета тянет игрока.
                if (_grabber != null) _movement.SetLeash(_grabber.LeashDirection, _grabber.LeashTension);
            }
        }

        /// <summary>Лежащий персонаж не берёт и не бросает предметы.</summary>
        private bool IsDown => _ragdoll != null && _ragdoll.IsDown;
        private bool IsHolding => _grabber != null && _grabber.IsHolding;

        private void OnInteractPressed()
        {
            if (IsDown) return;
            if (IsHolding)
            {
                // Удерживаемый в кадре предмет сначала применяется к цели, а не просто отпускается.
                if (_grabber.IsHoldingInView && _interactor != null)
                {
                    // Targeting is forced on and refreshed in the same frame, so the press acts on
                    // the current target even if Update last turned it off.
                    _interactor.Active = true;
                    _interactor.Refresh();
                    // Цель, которой нужен удерживаемый предмет, сама его забирает: здесь он не отпускается.
                    if (_interactor.Current is IInteractionFeedback flow && flow.PreserveHeldItem) return;
                    // The item is released only when no target took the interaction; a failed
                    // TryInteract falls through to dropping it.
                    if (_interactor.Current != null && _interactor.TryInteract()) return;
                }
                _grabber.Release();
                return;
            }
            // Empty hands: the interactor picks up or uses the current target.
            if (_interactor != null) _interactor.TryInteract();
        }

        private void OnThrowPressed()
        {
            if (!IsDown && IsHolding) _grabber.Throw();
        }

        /// <summary>Падение роняет удерживаемый предмет.</summary>
        private void OnKnockedDown()
        {
            // Knockdown drops the item even without a held check; _input and IsDown are not
            // consulted, so it also fires while a menu blocks input.
            if (_grabber != null) _grabber.Release();
        }
    }
}
