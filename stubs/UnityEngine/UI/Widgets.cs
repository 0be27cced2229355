// Stand-in for UnityEngine.UI (uGUI): widgets hold their text, values and sprites; Button's
// onClick and Slider/Toggle/Scrollbar value events really fire; layout components hold their
// settings (no layout pass runs here).
using System;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public abstract class Graphic : Behaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Material material { get; set; }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0f, 0f, 1f, 1f);
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }

        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public class Selectable : Behaviour, IPointerEnterHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }

        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
        /// <summary>
        /// transition, spriteState and colors are only held: nothing tints or swaps targetGraphic
        /// here, while uGUI does so whenever the selection state changes.
        /// </summary>
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }

        /// <summary>Interactable itself and under no CanvasGroup that turns interaction off.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                var group = t.GetComponent<CanvasGroup>();
                if (group != null && group.enabled)
                {
                    if (!group.interactable) return false;
                    if (group.ignoreParentGroups) break;
                }
            }
            return true;
        }

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new();

        /// <summary>A click counts only on an active, interactable button, as uGUI's Press does.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) onClick.Invoke();
        }

        public virtual void OnSubmit(BaseEventData eventData) => OnPointerClick(null);
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new();
        public Graphic graphic { get; set; }

        public bool isOn
        {
            get => _isOn;
            set
            {
                if (_isOn == value) return;
                _isOn = value;
                // graphic is never faded in or out here and there is no ToggleGroup, while uGUI's
                // Toggle has both.
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => _isOn = value;

        /// <summary>
        /// Any click counts and eventData is never read (null included), while uGUI's Toggle and
        /// Button ignore all but the left mouse button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            if (isActiveAndEnabled && IsInteractable()) isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }

        float _value;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public SliderEvent onValueChanged { get; set; } = new();

        public float value
        {
            get => _value;
            set => Set(value, true);
        }

        public float normalizedValue
        {
            get => Mathf.Approximately(minValue, maxValue) ? 0f : Mathf.InverseLerp(minValue, maxValue, _value);
            set => this.value = Mathf.Lerp(minValue, maxValue, value);
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        void Set(float input, bool notify)
        {
            float clamped = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (wholeNumbers) clamped = Mathf.Round(clamped);
            if (_value == clamped) return;
            // fillRect and handleRect are never moved to show the value, while uGUI's Slider moves
            // them on each change.
            _value = clamped;
            if (notify) onValueChanged.Invoke(clamped);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class ScrollEvent : UnityEvent<float> { }

        float _value;
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        public float size { get; set; } = 0.2f;
        public ScrollEvent onValueChanged { get; set; } = new();

        public float value
        {
            get => _value;
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (_value == clamped) return;
                // This stub has no numberOfSteps and leaves handleRect in place, while uGUI's
                // Scrollbar can snap to steps and moves its handle.
                _value = clamped;
                onValueChanged.Invoke(clamped);
            }
        }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar verticalScrollbar { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        /// <summary>
        /// Plain stored values: setting them moves no content and reading them measures nothing,
        /// unlike uGUI, where they follow content's position within viewport.
        /// </summary>
        public float verticalNormalizedPosition { get; set; } = 1f;
        public float horizontalNormalizedPosition { get; set; }
    }

    public class RectMask2D : Behaviour { }
    public class Mask : Behaviour { public bool showMaskGraphic { get; set; } = true; }
    public class GraphicRaycaster : Behaviour { }

    public class LayoutElement : Behaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new(100f, 100f);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }

        public ScaleMode uiScaleMode { get; set; }
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public float scaleFactor { get; set; } = 1f;
        public float referencePixelsPerUnit { get; set; } = 100f;

        /// <summary>The canvas scale for a screen, as uGUI's documented modes work it out.</summary>
        internal float ScaleFor(float width, float height)
        {
            // ConstantPhysicalSize also returns scaleFactor here, while uGUI derives its scale
            // from the screen's DPI.
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize) return scaleFactor;
            float w = width / referenceResolution.x, h = height / referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(w, h);
                case ScreenMatchMode.Shrink: return Mathf.Max(w, h);
                default:
                    float log = Mathf.Lerp(Mathf.Log(w, 2f), Mathf.Log(h, 2f), matchWidthOrHeight);
                    return Mathf.Pow(2f, log);
            }
        }
    }
}

namespace UnityEngine
{
    public static class RectTransformUtility
    {
        /// <summary>Screen point to the rect's local space (an overlay canvas: screen pixels over the canvas scale).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            // cam is ignored and the result is always true, while uGUI casts through the camera
            // for a canvas a camera draws and returns false when the point misses the rect's
            // plane.
            float scale = canvas != null && canvas.scaleFactor > 0f ? canvas.scaleFactor : 1f;
            Vector3 local = rect.InverseTransformPoint(new Vector3(screenPoint.x / scale, screenPoint.y / scale, 0f));
            localPoint = new Vector2(local.x, local.y);
            return true;
        }

        /// <summary>The bounds of child and its rect descendants' corners in root's local space.</summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            var corners = new Vector3[4];
            Bounds bounds = default;
            bool any = false;
            foreach (RectTransform rect in child.GetComponentsInChildren<RectTransform>(false))
            {
                rect.GetWorldCorners(corners);
                foreach (Vector3 corner in corners)
                {
                    Vector3 local = root.InverseTransformPoint(corner);
                    if (!any) { bounds = new Bounds(local, Vector3.zero); any = true; }
                    else bounds.Encapsulate(local);
                }
            }
            return bounds;
        }
    }
}
