/*
 * Runs as a single persistent overlay whose Update first decides visibility from the service
 * locator and input focus, then derives the on-foot, driver or passenger mode from the reader and
 * finally routes each active touch by phase. A touch that starts off any button claims either the
 * joystick finger or the look finger, and later moves and ends are matched back by touch id.
 * Buttons report through the EventSystem pointer handlers on TouchButton, setting held flags and
 * raising the public events. Consumers poll Move, LookDelta and the held flags during the frame,
 * since LateUpdate clears LookDelta.
 */
using MineRex.Core;
using MineRex.UiKit;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.EnhancedTouch;
using UnityEngine.UI;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace MineRex.Player
{
    /// <summary>
    /// Mobile touch controls: a left-thumb virtual joystick feeds the movement axes and a free right-side finger drag the camera look, and
    /// on-screen buttons feed the actions (jump/sprint/crouch/interact/throw/use/ragdoll/emote) plus phone and pause. The canvas hides
    /// while there is no active PlayerInputReader or UI input focus is blocking. Built procedurally: a screen-space-overlay canvas,
    /// white-sprite panels, TMP labels. It watches the active reader and swaps between a ground group and a vehicle
    /// group on vehicle-mode changes.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public sealed class MobileTouchControls : MonoBehaviour
    {
        /// <summary>Thumb joystick footprint in reference-resolution pixels.</summary>
        private const float JoystickBaseSize = 260f;
        /// <summary>
        /// The handle sits inside the base, so the base's 260-unit footprint leaves room for the
        /// 110-unit handle to travel MoveRadius from centre.
        /// </summary>
        private const float JoystickHandleSize = 110f;
        /// <summary>
        /// Maximum handle travel in canvas units; OnMoved divides by it, so Move ranges over the
        /// unit disc.
        /// </summary>
        private const float MoveRadius = 100f;

        /// <summary>
        /// Chosen each frame from the reader: passenger and driver both show the vehicle group, and
        /// only the driver also gets the handbrake button.
        /// </summary>
        private enum ControlMode { OnFoot, VehicleDriver, VehiclePassenger }

        public static MobileTouchControls Create()
        {
            GameObject go = new GameObject(nameof(MobileTouchControls));
            // Keeps the controls and their state across scene loads; the canvas built in Awake is
            // parented under this object and persists with it.
            DontDestroyOnLoad(go);
            return go.AddComponent<MobileTouchControls>();
        }

        private Canvas _canvas;
        private RectTransform _joystickBase;
        private RectTransform _joystickHandle;
        private PlayerInputReader _reader;
        private GameObject _onFootGroup;
        private GameObject _vehicleGroup;
        private GameObject _handbrakeButton;
        private ControlMode _mode;
        /// <summary>
        /// A value of -1 means no finger owns the joystick; otherwise it holds the touchId that
        /// began on the left side.
        /// </summary>
        private int _moveFinger = -1;
        private int _lookFinger = -1;
        /// <summary>
        /// Screen position where the joystick finger landed; OnMoved measures from the base's
        /// anchored position instead.
        /// </summary>
        private Vector2 _moveCenter;
        private Vector2 _move;
        /// <summary>
        /// Summed finger motion in pixels for the current frame; LateUpdate resets it so each frame
        /// reports only its own drag.
        /// </summary>
        private Vector2 _lookDelta;
        private bool _sprint;
        private bool _crouch;
        private bool _interactHeld;
        private bool _throwHeld;
        private bool _jumpHeld;
        private TouchButton _sprintButton;
        private TouchButton _crouchButton;
        private static Sprite _whiteSprite;

        public event System.Action JumpPressed;
        public event System.Action InteractPressed;
        public event System.Action ThrowPressed;
        public event System.Action UsePressed;
        public event System.Action RagdollPressed;
        public event System.Action EmotePressed;
        public event System.Action PausePressed;
        /// <summary>Fired by the phone button.</summary>
        public event System.Action PhonePressed;

        public Vector2 Move => _move;
        public Vector2 LookDelta => _lookDelta;
        /// <summary>True while the on-screen canvas is showing.</summary>
        public bool ControlsVisible => _canvas != null && _canvas.enabled;

        public bool SprintHeld => _sprint;
        public bool CrouchHeld => _crouch;
        public bool InteractHeld => _interactHeld;
        public bool ThrowHeld => _throwHeld;
        public bool JumpHeld => _jumpHeld;

        private void Awake()
        {
            // Touch.activeTouches stays empty unless enhanced touch support is enabled, so this
            // must run before the first Update.
            EnhancedTouchSupport.Enable();
            BuildUi();
        }

        private void Update()
        {
            if (_canvas == null) return;
            // Visible only when a PlayerInputReader is registered and nothing in the UI holds
            // input focus; later code relies on _reader being non-null once this passes.
            bool focus = ServiceLocator.TryGet(out PlayerInputReader reader) && !UiInputFocus.IsBlocking();
            if (_canvas.enabled != focus)
            {
                _canvas.enabled = focus;
                // Hiding drops joystick, look and held-button state so nothing stays pressed while
                // the controls cannot be touched.
                if (!focus) ReleaseAllTouches();
            }
            if (!focus) return;

            if (!ReferenceEquals(reader, _reader))
            {
                _reader = reader;
            }
            // Example: a reader with InVehicle true and IsVehicleDriver false yields
            // VehiclePassenger, which hides the on-foot group and the handbrake.
            ControlMode mode = _reader.InVehicle ? (_reader.IsVehicleDriver ? ControlMode.VehicleDriver : ControlMode.VehiclePassenger) : ControlMode.OnFoot;
            if (mode != _mode)
            {
                _mode = mode;
                // Clears fingers and held flags before the groups swap, because a button hidden
                // mid-press may never receive its pointer-up.
                ReleaseAllTouches();
                ApplyMode();
            }

            // Touches are only processed while visible; a finger that began while hidden has no
            // began phase here and is never claimed.
            foreach (Touch touch in Touch.activeTouches)
            {
                if (touch.began) OnBegan(touch);
                else if (touch.inProgress && !touch.began) OnMoved(touch);
                else if (touch.ended) OnEnded(touch);
            }
        }

        private void ApplyMode()
        {
            if (_onFootGroup != null) _onFootGroup.SetActive(_mode == ControlMode.OnFoot);
            if (_vehicleGroup != null) _vehicleGroup.SetActive(_mode != ControlMode.OnFoot);
            if (_handbrakeButton != null) _handbrakeButton.SetActive(_mode == ControlMode.VehicleDriver);
        }

        /// <summary>
        /// Runs after every Update, so each consumer reads LookDelta during Update before it is
        /// zeroed.
        /// </summary>
        private void LateUpdate() => _lookDelta = Vector2.zero;

        private void OnBegan(Touch touch)
        {
            // Touches that start on a button belong to that button's pointer handlers and are not
            // claimed for movement or look.
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(touch.touchId)) return;
            Vector2 pos = touch.screenPosition;
            // Example: on a 1920-pixel-wide screen a touch at x=800 is under 864 and, if no
            // joystick finger is active, becomes the joystick; a touch at x=1000 can only become
            // the look finger.
            if (pos.x < Screen.width * 0.45f && _moveFinger < 0)
            {
                _moveFinger = touch.touchId;
                _moveCenter = pos;
                // The joystick base is re-centred under the landing finger, giving a floating
                // stick rather than a fixed one.
                _joystickBase.anchoredPosition = AnchoredFromScreen(pos);
                _joystickHandle.anchoredPosition = Vector2.zero;
                _joystickBase.gameObject.SetActive(true);
            }
            else if (_lookFinger < 0)
            {
                _lookFinger = touch.touchId;
            }
        }

        private void OnMoved(Touch touch)
        {
            if (touch.touchId == _moveFinger)
            {
                // Offset in canvas units from the base, clamped to MoveRadius and normalised; for
                // example an offset of (150, 0) clamps to (100, 0) and gives Move (1, 0), while
                // (50, 0) gives (0.5, 0).
                _move = TouchMath.Clamp(AnchoredFromScreen(touch.screenPosition) - _joystickBase.anchoredPosition, MoveRadius) / MoveRadius;
                _joystickHandle.anchoredPosition = _move * MoveRadius;
            }
            else if (touch.touchId == _lookFinger)
            {
                // Delta is in screen pixels, not canvas units, so look sensitivity depends on
                // screen resolution.
                _lookDelta += touch.delta;
            }
        }

        private void OnEnded(Touch touch)
        {
            if (touch.touchId == _moveFinger)
            {
                _moveFinger = -1;
                _move = Vector2.zero;
                _joystickBase.gameObject.SetActive(false);
            }
            else if (touch.touchId == _lookFinger)
            {
                _lookFinger = -1;
            }
        }

        private void ReleaseAllTouches()
        {
            _moveFinger = -1;
            _lookFinger = -1;
            _move = Vector2.zero;
            _lookDelta = Vector2.zero;
            _interactHeld = false;
            _throwHeld = false;
            _jumpHeld = false;
            if (_joystickBase != null) _joystickBase.gameObject.SetActive(false);
            // Toggles (Бег/Присесть) stay on across focus changes, like a held key would.
        }

        /// <summary>
        /// Converts a screen point into the canvas rectangle's local space; a failed conversion
        /// yields zero, which puts the point at the canvas pivot.
        /// </summary>
        private Vector2 AnchoredFromScreen(Vector2 screenPosition)
        {
            RectTransform canvasRect = _canvas.transform as RectTransform;
            return canvasRect != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                canvasRect, screenPosition, _canvas.worldCamera, out Vector2 local)
                ? local
                : Vector2.zero;
        }

        private void BuildUi()
        {
            GameObject root = new GameObject("TouchCanvas");
            root.transform.SetParent(transform, false);
            _canvas = root.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sorting order.
            _canvas.sortingOrder = 10;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // 0.5 weighs width and height scaling equally against the 1920x1080 reference, so
            // layout offsets below are in reference units.
            scaler.matchWidthOrHeight = 0.5f;
            root.AddComponent<GraphicRaycaster>();
            // Starts hidden; Update shows it once a reader is available and focus allows.
            _canvas.enabled = false;

            TMP_FontAsset font = Resources.Load<TMP_FontAsset>("Fonts/UiFont-ru");

            _joystickBase = MakePanel(root.transform, JoystickBaseSize, Vector2.zero, new Color(1f, 1f, 1f, 0.12f));
            _joystickBase.gameObject.SetActive(false);
            // Centre anchors with the centre pivot make the base's anchored position comparable to
            // the canvas-local points from AnchoredFromScreen.
            _joystickBase.anchorMin = new Vector2(0.5f, 0.5f);
            _joystickBase.anchorMax = new Vector2(0.5f, 0.5f);
            _joystickBase.pivot = new Vector2(0.5f, 0.5f);
            _joystickHandle = MakePanel(_joystickBase, JoystickHandleSize, Vector2.zero, new Color(1f, 1f, 1f, 0.35f));
            _joystickHandle.anchorMin = new Vector2(0.5f, 0.5f);
            _joystickHandle.anchorMax = new Vector2(0.5f, 0.5f);
            _joystickHandle.pivot = new Vector2(0.5f, 0.5f);

            _onFootGroup = MakeGroup(root.transform, "OnFoot");
            // Buttons default to the bottom-right anchor in MakeRect, so negative x and positive y
            // offsets place them inward from that corner.
            MakeButton(_onFootGroup.transform, font, "Прыжок", new Vector2(150f, 150f), new Vector2(-180f, 180f),
                () => { _jumpHeld = true; JumpPressed?.Invoke(); }, () => _jumpHeld = false);
            MakeButton(_onFootGroup.transform, font, "Бросок", new Vector2(120f, 120f), new Vector2(-355f, 130f),
                () => { _throwHeld = true; ThrowPressed?.Invoke(); }, () => _throwHeld = false);
            MakeButton(_onFootGroup.transform, font, "Действие", new Vector2(120f, 120f), new Vector2(-345f, 295f),
                () => { _interactHeld = true; InteractPressed?.Invoke(); }, () => _interactHeld = false);
            MakeButton(_onFootGroup.transform, font, "Выпить", new Vector2(110f, 110f), new Vector2(-165f, 360f),
                () => UsePressed?.Invoke());
            // Toggle buttons pass no up action; each press flips the state and recolours the
            // button.
            TouchButton crouchButton = MakeButton(_onFootGroup.transform, font, "Присесть", new Vector2(92f, 92f), new Vector2(-490f, 145f), ToggleCrouch);
            TouchButton sprintButton = MakeButton(_onFootGroup.transform, font, "Бег", new Vector2(92f, 92f), new Vector2(-600f, 145f), ToggleSprint);
            MakeButton(_onFootGroup.transform, font, "Рэгдолл", new Vector2(92f, 92f), new Vector2(-490f, 260f), () => RagdollPressed?.Invoke());
            MakeButton(_onFootGroup.transform, font, "Эмоции", new Vector2(92f, 92f), new Vector2(-600f, 260f), () => EmotePressed?.Invoke());
            // The fields are set after both buttons exist, and ToggleSprint and ToggleCrouch
            // null-check them.
            _sprintButton = sprintButton;
            _crouchButton = crouchButton;

            _vehicleGroup = MakeGroup(root.transform, "Vehicle");
            // The vehicle group's exit button drives the same interact flag and event as the
            // on-foot interact button.
            MakeButton(_vehicleGroup.transform, font, "Выйти", new Vector2(130f, 130f), new Vector2(-185f, 185f),
                () => { _interactHeld = true; InteractPressed?.Invoke(); }, () => _interactHeld = false);
            // The handbrake sets the jump held flag, so JumpHeld reports it while held, but it
            // raises no JumpPressed event.
            _handbrakeButton = MakeButton(_vehicleGroup.transform, font, "Ручник", new Vector2(140f, 140f), new Vector2(-365f, 165f),
                () => _jumpHeld = true, () => _jumpHeld = false).gameObject;

            // Top-right anchor with y of -70 keeps phone and pause outside both groups, so they
            // show in every mode.
            MakeButton(root.transform, font, "Телефон", new Vector2(150f, 84f), new Vector2(-175f, -70f), () => PhonePressed?.Invoke(), anchor: new Vector2(1f, 1f));
            MakeButton(root.transform, font, "II", new Vector2(84f, 84f), new Vector2(-55f, -70f), () => PausePressed?.Invoke(), anchor: new Vector2(1f, 1f));

            // Applies the initial OnFoot mode so only the on-foot group is active before the first
            // Update.
            ApplyMode();
        }

        private static GameObject MakeGroup(Transform parent, string name)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            // Stretches the group over the whole canvas, so child anchors resolve against the full
            // screen area.
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return go;
        }

        private void ToggleSprint()
        {
            _sprint = !_sprint;
            _sprintButton?.SetToggled(_sprint);
        }

        private void ToggleCrouch()
        {
            _crouch = !_crouch;
            _crouchButton?.SetToggled(_crouch);
        }

        /// <summary>
        /// Square tinted panel; the alpha in the colour controls how see-through the joystick parts
        /// are.
        /// </summary>
        private RectTransform MakePanel(Transform parent, float size, Vector2 anchoredPosition, Color color)
        {
            RectTransform rt = MakeRect(parent, size, size, anchoredPosition);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = WhiteSprite;
            image.color = color;
            return rt;
        }

        private TouchButton MakeButton(Transform parent, TMP_FontAsset font, string label, Vector2 size, Vector2 anchoredPosition, System.Action down, System.Action up = null, Vector2? anchor = null)
        {
            RectTransform rt = MakeRect(parent, size.x, size.y, anchoredPosition, anchor);
            Image image = rt.gameObject.AddComponent<Image>();
            image.sprite = WhiteSprite;
            image.color = new Color(0f, 0f, 0f, 0.35f);
            RectTransform textRt = MakeRect(rt, size.x - 8f, size.y - 8f, Vector2.zero, new Vector2(0.5f, 0.5f));
            TextMeshProUGUI text = textRt.gameObject.AddComponent<TextMeshProUGUI>();
            text.text = label;
            text.font = font;
            // Font size steps by button height: 150 gives 26, 120 gives 22, and 92 or the 84-high
            // phone button give 18.
            text.fontSize = size.y > 130f ? 26f : (size.y > 100f ? 22f : 18f);
            text.alignment = TextAlignmentOptions.Center;
            text.color = Color.white;
            TouchButton button = rt.gameObject.AddComponent<TouchButton>();
            button.Attach(image);
            button.Down += down;
            // Adding a null up action leaves the Up event empty, which OnPointerUp handles with
            // its null check.
            button.Up += up;
            return button;
        }

        private static RectTransform MakeRect(Transform parent, float width, float height, Vector2 anchoredPosition, Vector2? anchor = null)
        {
            GameObject go = new GameObject("Panel");
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            // Without an explicit anchor the rect is pinned to the bottom-right corner.
            Vector2 a = anchor ?? new Vector2(1f, 0f);
            rt.anchorMin = a;
            rt.anchorMax = a;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = anchoredPosition;
            return rt;
        }

        private sealed class TouchButton : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
        {
            /// <summary>
            /// Matches the colour MakeButton first assigns, so untoggling restores the original
            /// look.
            /// </summary>
            private static readonly Color NormalColor = new Color(0f, 0f, 0f, 0.35f);
            private static readonly Color ToggledColor = new Color(0.25f, 0.65f, 0.3f, 0.55f);
            private Image _image;
            public event System.Action Down;
            public event System.Action Up;

            public void Attach(Image image) => _image = image;

            public void SetToggled(bool on)
            {
                if (_image != null) _image.color = on ? ToggledColor : NormalColor;
            }

            /// <summary>
            /// Down fires on press and Up on release from the EventSystem.
            /// </summary>
            public void OnPointerDown(PointerEventData eventData) => Down?.Invoke();
            public void OnPointerUp(PointerEventData eventData) => Up?.Invoke();
        }

        private static Sprite WhiteSprite
        {
            get
            {
                // Created once and shared as a static across all panels and buttons; each Image
                // tints it through its colour.
                if (_whiteSprite == null)
                    _whiteSprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f));
                return _whiteSprite;
            }
        }
    }
}
