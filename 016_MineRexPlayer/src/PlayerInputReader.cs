#nullable disable

using System;
using MineRex.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace MineRex.Player
{
    /// <summary>
    /// Единственное место, где игровой код читает ввод: движение, обзор, прыжок, бег, присед,
    /// подъём/бросок, толчок, оглушение, жест, пауза и смена вида (клавиатура и мышь, геймпад или
    /// сенсорное управление на телефоне). Остальные скрипты опрашивают <see cref="Move"/>/<see cref="Look"/>,
    /// а дискретные действия подписываются на события.
    /// </summary>
    public sealed class PlayerInputReader : MonoBehaviour
    {
        [SerializeField] private InputActionAsset _actions;

        private InputActionMap _map;
        private InputAction _move;
        private InputAction _look;
        private InputAction _jump;
        private InputAction _sprint;
        private InputAction _crouch;
        private InputAction _interact;
        private InputAction _throw;
        private InputAction _push;
        private InputAction _ragdoll;
        private InputAction _emote;
        private InputAction _pause;
        private InputAction _toggleView;
        private InputAction _pushToTalk;
        private MobileTouchControls _touch;
        private PlayerSeat _seat;

        /// <summary>Сидит ли игрок в машине.</summary>
        public bool InVehicle => _seat != null && _seat.InVehicle;

        /// <summary>Ведёт ли игрок машину.</summary>
        public bool IsVehicleDriver => _seat != null && _seat.IsVehicleDriver;

        /// <summary>Нажат прыжок.</summary>
        public event Action JumpPressed;

        /// <summary>Нажато действие взаимодействия.</summary>
        public event Action InteractPressed;

        /// <summary>Нажат бросок.</summary>
        public event Action ThrowPressed;

        /// <summary>Нажат толчок.</summary>
        public event Action PushPressed;

        /// <summary>Нажата экранная кнопка использования.</summary>
        public event Action UsePressed;

        /// <summary>Нажата клавиша ручного оглушения.</summary>
        public event Action RagdollPressed;

        /// <summary>Нажата клавиша жеста.</summary>
        public event Action EmotePressed;
        /// <summary>
        /// Pause bypasses Raise, so it fires even while a menu holds focus; that is what lets the
        /// same key close the menu.
        /// </summary>
        public event Action PausePressed;
        public event Action ToggleViewPressed;

        /// <summary>Сенсорное управление активно: экранные кнопки и стик показаны.</summary>
        private bool TouchActive => _touch != null && _touch.ControlsVisible;

        /// <summary>Движение: стик при касании, иначе WASD/стик геймпада. Нулевой вектор, пока ввод перехвачен интерфейсом.</summary>
        public Vector2 Move => Blocked ? Vector2.zero : (TouchActive ? _touch.Move : (_move?.ReadValue<Vector2>() ?? Vector2.zero));

        /// <summary>Обзор: свайп при сенсорном управлении, иначе мышь/правый стик.</summary>
        public Vector2 Look => Blocked ? Vector2.zero : (TouchActive ? _touch.LookDelta : (_look?.ReadValue<Vector2>() ?? Vector2.zero));

        /// <summary>Ввод перехвачен открытым окном интерфейса: движение, обзор и действия гасятся.</summary>
        public bool Blocked => UiInputFocus.IsBlocking();

        /// <summary>Обзор идёт от указателя (мышь или сенсор), а не от стика.</summary>
        public bool LookFromPointer => TouchActive || _look?.activeControl?.device is Pointer;

        /// <summary>Бег: удерживается клавиша бега или экранная кнопка.</summary>
        public bool SprintHeld => !Blocked && (TouchActive ? _touch.SprintHeld : (_sprint != null && _sprint.IsPressed()));

        /// <summary>Присед: удерживается клавиша приседа или экранная кнопка.</summary>
        public bool CrouchHeld => !Blocked && (TouchActive ? _touch.CrouchHeld : (_crouch != null && _crouch.IsPressed()));

        /// <summary>Удерживается кнопка взаимодействия.</summary>
        public bool InteractHeld => !Blocked && (TouchActive ? _touch.InteractHeld : (_interact != null && _interact.IsPressed()));

        /// <summary>Удерживается кнопка броска.</summary>
        public bool ThrowHeld => !Blocked && (TouchActive ? _touch.ThrowHeld : (_throw != null && _throw.IsPressed()));
        /// <summary>
        /// No Jump event is raised here; this only reports the hold, so callers can tell a held
        /// jump from a single press.
        /// </summary>
        public bool JumpHeld => !Blocked && (TouchActive ? _touch.JumpHeld : (_jump != null && _jump.IsPressed()));

        /// <summary>Push-to-talk: удерживается клавиша голосовой связи.</summary>
        public bool PushToTalkHeld => !Blocked && _pushToTalk != null && _pushToTalk.IsPressed();

        /// <summary>Ассет действий: источник переназначений для экрана клавиш. Пустой, если не задан.</summary>
        public InputActionAsset Actions => _actions;

        /// <summary>Подпись назначенной клавиши действия по имени из карты <c>Player</c> (группа
        /// «Keyboard&amp;Mouse»). Пусто — действия нет.</summary>
        public string GetBindingLabel(string actionName)
        {
            var action = _map?.FindAction(actionName);
            // The group name must match the control scheme in the asset exactly, or no binding
            // matches and only the fallback display string is returned.
            return action == null ? string.Empty : BindingLabel(action, "Keyboard&Mouse");
        }

        /// <summary>Подпись назначенной клавиши группы: первая некомпозитная привязка группы, иначе
        /// отображаемая строка модуля ввода для этой группы.</summary>
        public static string BindingLabel(InputAction action, string group)
        {
            // Composite bindings such as WASD are skipped, because a composite part names one key
            // only; they fall through to the display string instead.
            foreach (var binding in action.bindings)
                if (!binding.isComposite && !binding.isPartOfComposite && InputBinding.MaskByGroup(group).Matches(binding))
                    return KeyNames.Of(binding);
            return action.GetBindingDisplayString(InputBinding.MaskByGroup(group));
        }

        /// <summary>Нажато ли действие карты <c>Player</c> по имени. Нет карты или действия — нет нажатия.</summary>
        public bool IsPressed(string actionName)
        {
            var action = _map?.FindAction(actionName);
            return action != null && action.IsPressed();
        }

        private void Awake()
        {
            // Without an asset every action stays null, and OnEnable and OnDisable return early
            // because _map is null, so the reader stays inert.
            if (_actions == null) { Debug.LogError("PlayerInputReader: не задан ассет действий.", this); enabled = false; return; }
            _seat = GetComponentInParent<PlayerSeat>();
            // Missing map or action names throw here rather than later, so every action field is
            // non-null whenever _map is set.
            _map = _actions.FindActionMap("Player", throwIfNotFound: true);
            _move = _map.FindAction("Move", true);
            _look = _map.FindAction("Look", true);
            _jump = _map.FindAction("Jump", true);
            _sprint = _map.FindAction("Sprint", true);
            _crouch = _map.FindAction("Crouch", true);
            _interact = _map.FindAction("Interact", true);
            _throw = _map.FindAction("Throw", true);
            _push = _map.FindAction("Push", true);
            _ragdoll = _map.FindAction("Ragdoll", true);
            _emote = _map.FindAction("Emote", true);
            _pause = _map.FindAction("Pause", true);
            _toggleView = _map.FindAction("ToggleView", true);
            _pushToTalk = _map.FindAction("PushToTalk", true);
        }

        private void OnEnable()
        {
            // Awake either failed or never ran, so no actions exist to subscribe.
            if (_map == null) return;
            // Регистрируется в локаторе, только если там ещё нет другого читателя ввода.
            if (!ServiceLocator.TryGet<PlayerInputReader>(out _)) ServiceLocator.Register(this);
            // Stored overrides are applied before the map is enabled, so the first input already
            // uses the player's keys.
            var settings = SettingsService.GetOrCreate();
            ApplyBindingOverrides(settings.Current);
            settings.Changed += ApplyBindingOverrides;
            _jump.performed += OnJump;
            _interact.performed += OnInteract;
            _throw.performed += OnThrow;
            _push.performed += OnPush;
            _ragdoll.performed += OnRagdoll;
            _emote.performed += OnEmote;
            _pause.performed += OnPause;
            _toggleView.performed += OnToggleView;
            _map.Enable();
            // The touch controls are created once and shared through the locator; a second reader
            // reuses the same instance instead of creating another.
            if (PlatformCapabilities.IsMobile && !ServiceLocator.TryGet<MobileTouchControls>(out _))
                ServiceLocator.Register(MobileTouchControls.Create());

            // On desktop _touch stays null, so TouchActive is false and every read falls back to
            // the InputActions.
            if (PlatformCapabilities.IsMobile && ServiceLocator.TryGet<MobileTouchControls>(out var touch))
            {
                _touch = touch;
                _touch.JumpPressed += OnTouchJump;
                _touch.InteractPressed += OnTouchInteract;
                _touch.ThrowPressed += OnTouchThrow;
                _touch.UsePressed += OnTouchUse;
                _touch.RagdollPressed += OnTouchRagdoll;
                _touch.EmotePressed += OnTouchEmote;
                _touch.PausePressed += OnTouchPause;
            }
        }

        private void OnDisable()
        {
            if (_map == null) return;
            // Only the registered instance unregisters itself, so disabling a secondary reader
            // cannot remove the active one.
            if (ServiceLocator.TryGet<PlayerInputReader>(out var current) && ReferenceEquals(current, this)) ServiceLocator.Unregister<PlayerInputReader>();
            // The settings service is looked up again, not kept; if it is already gone, there is
            // nothing to unsubscribe from.
            if (ServiceLocator.TryGet<SettingsService>(out var settings)) settings.Changed -= ApplyBindingOverrides;
            // Disabling the map before removing handlers means no callback arrives halfway through
            // unsubscribing.
            _map.Disable();
            _jump.performed -= OnJump;
            _interact.performed -= OnInteract;
            _throw.performed -= OnThrow;
            _push.performed -= OnPush;
            _ragdoll.performed -= OnRagdoll;
            _emote.performed -= OnEmote;
            _pause.performed -= OnPause;
            _toggleView.performed -= OnToggleView;
            if (_touch != null)
            {
                _touch.JumpPressed -= OnTouchJump;
                _touch.InteractPressed -= OnTouchInteract;
                _touch.ThrowPressed -= OnTouchThrow;
                _touch.UsePressed -= OnTouchUse;
                _touch.RagdollPressed -= OnTouchRagdoll;
                _touch.EmotePressed -= OnTouchEmote;
                _touch.PausePressed -= OnTouchPause;
                // Clearing the reference turns TouchActive false until the next OnEnable fetches
                // the controls again.
                _touch = null;
            }
        }

        // Экранные кнопки не проходят через InputAction: их нажатия поднимают те же события, что и клавиши.
        private void OnTouchJump() => Raise(JumpPressed);
        private void OnTouchInteract() => Raise(InteractPressed);
        private void OnTouchUse() => Raise(UsePressed);

        /// <summary>Бросок не поднимается, если основное действие перехвачено другим источником
        /// (<see cref="IPrimaryActionOverride"/>).</summary>
        private void OnTouchThrow()
        {
            // While another source owns the primary action, the same press must not also throw the
            // held object, so the event is dropped.
            if (ServiceLocator.TryGet<IPrimaryActionOverride>(out var source) && source.CapturesPrimaryAction) return;
            Raise(ThrowPressed);
        }
        private void OnTouchRagdoll() => Raise(RagdollPressed);
        private void OnTouchEmote() => Raise(EmotePressed);
        /// <summary>
        /// Touch pause skips the UI block for the same reason as the key: it must reach an open
        /// menu.
        /// </summary>
        private void OnTouchPause() => PausePressed?.Invoke();

        private void OnJump(InputAction.CallbackContext _) => Raise(JumpPressed);
        private void OnInteract(InputAction.CallbackContext _) => Raise(InteractPressed);
        private void OnThrow(InputAction.CallbackContext _)
        {
            // Same primary-action check as the touch path, so keyboard and touch behave the same.
            if (ServiceLocator.TryGet<IPrimaryActionOverride>(out var source) && source.CapturesPrimaryAction) return;
            Raise(ThrowPressed);
        }
        private void OnPush(InputAction.CallbackContext _) => Raise(PushPressed);
        private void OnRagdoll(InputAction.CallbackContext _) => Raise(RagdollPressed);
        private void OnEmote(InputAction.CallbackContext _) => Raise(EmotePressed);
        private void OnPause(InputAction.CallbackContext _) => PausePressed?.Invoke();
        private void OnToggleView(InputAction.CallbackContext _) => Raise(ToggleViewPressed);

        /// <summary>Переназначения — переопределения биндингов ассета действий: JSON настройки или пусто
        /// (дефолты ассета). Битый набор не роняет ввод: предупреждение и дефолты.</summary>
        private void ApplyBindingOverrides(GameSettings settings)
        {
            // Old overrides are cleared first, so removing a key in settings brings back the asset
            // default instead of leaving the previous override.
            _actions.RemoveAllBindingOverrides();
            if (string.IsNullOrEmpty(settings.BindingOverrides)) return;
            // A null or empty string means defaults only, and it returns before parsing.
            try { _actions.LoadBindingOverridesFromJson(settings.BindingOverrides); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                Debug.LogWarning($"[Settings] переназначенные клавиши не читаются ({e.Message}) — по умолчанию.");
                // Loading can fail partway, so cleanup prevents a half-applied mix of old and new
                // keys.
                _actions.RemoveAllBindingOverrides();
            }
        }

        /// <summary>
        /// Every discrete action except pause passes through here, so an open UI window swallows it
        /// without subscribers checking focus themselves.
        /// </summary>
        private void Raise(Action pressed) { if (!Blocked) pressed?.Invoke(); }
    }
}
