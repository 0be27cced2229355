/*
 * Builds one persistent screen-space overlay canvas and hands it out through ServiceLocator,
 * replacing a registered instance that Unity has since destroyed. Build adds the canvas, a
 * screen-size scaler, one full-stretch child per UiLayer, one UiCornerStack per UiCorner on the
 * Hud layer, and then its own EventSystem. LateUpdate polls the settings and reapplies the scale
 * only when the clamped value changes. Each scene load decides whether that event system stays
 * active beside others.
 */
using System;
using MineRex.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace MineRex.UiKit
{
    /// <summary>
    /// The UI root. Made on first use into DontDestroyOnLoad, so it
    /// outlives scene reloads.
    ///
    /// Its own event system stands back while the scene brings another
    /// active one.
    ///
    /// The scaler rebuilds when the setting does, not every frame.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class UiCanvas : MonoBehaviour
    {
        public const string ObjectName = "UiCanvas";

        /// <summary>1920x1080 is the design size. Other UI scales derive
        /// their reference resolution from it.</summary>
        public static readonly Vector2 BaseResolution = new(1920f, 1080f);
        private const float MatchWidthOrHeight = 0.5f;
        private const int SortingOrder = 100;

        private CanvasScaler _scaler;
        private RectTransform[] _layers;
        private EventSystem _eventSystem;
        /// <summary>
        /// -1 is what Scale reports until Build applies a real clamped value.
        /// </summary>
        private float _appliedScale = -1f;
        private UiCornerStack[] _corners;

        public static UiCanvas GetOrCreate()
        {
            // A registered entry can be a destroyed object, which Unity compares equal to null; it
            // is dropped and a fresh canvas is made.
            if (ServiceLocator.TryGet(out UiCanvas existing))
            {
                if (existing != null) return existing;
                ServiceLocator.Unregister<UiCanvas>();
            }
            GameObject go = new(ObjectName);
            DontDestroyOnLoad(go);
            UiCanvas canvas = go.AddComponent<UiCanvas>();
            canvas.Build();
            // Registered only after Build, so OccupiedPixels and other lookups find layers and
            // corners already made.
            ServiceLocator.Register(canvas);
            return canvas;
        }

        public static Vector2 ReferenceFor(float uiScale)
        {
            // A larger scale gives a smaller reference, so the scaler enlarges everything: if the
            // clamp returns 2, the reference is 960x540 and the UI draws twice as big.
            return BaseResolution / SettingsRules.ClampUiScale(uiScale);
        }

        /// <summary>
        /// Enum values are array indices, so UiLayer and UiCorner must stay numbered 0 to n-1 in
        /// build order.
        /// </summary>
        public RectTransform Layer(UiLayer layer) => _layers[(int)layer];
        public UiCornerStack Corner(UiCorner corner) => _corners[(int)corner];

        public static float OccupiedPixels(UiCorner corner)
        {
            // Reports 0 when no live canvas exists, so callers need not create one just to
            // measure.
            if (!ServiceLocator.TryGet(out UiCanvas canvas) || canvas == null) return 0f;
            return canvas.Corner(corner).HeightPixels;
        }

        public UiCornerStack BottomLeft => Corner(UiCorner.BottomLeft);
        public float Scale => _appliedScale;

        private void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;
            _scaler = gameObject.AddComponent<CanvasScaler>();
            _scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            _scaler.matchWidthOrHeight = MatchWidthOrHeight;
            gameObject.AddComponent<GraphicRaycaster>();

            // Layers are created as siblings in enum name order, so later ones such as Toasts draw
            // above Hud.
            string[] names = Enum.GetNames(typeof(UiLayer));
            _layers = new RectTransform[names.Length];
            for (int i = 0; i < names.Length; i++)
            {
                RectTransform layer = new GameObject(names[i], typeof(RectTransform)).GetComponent<RectTransform>();
                layer.SetParent(transform, false);
                UiBuilder.Stretch(layer);
                _layers[i] = layer;
            }

            Array corners = Enum.GetValues(typeof(UiCorner));
            _corners = new UiCornerStack[corners.Length];
            foreach (UiCorner corner in corners)
                _corners[(int)corner] = UiCornerStack.Create(Layer(UiLayer.Hud), corner);

            GameObject es = new("EventSystem");
            es.transform.SetParent(transform, false);
            _eventSystem = es.AddComponent<EventSystem>();
            es.AddComponent<InputSystemUIInputModule>();
            // Scale 1 is used when no settings are loaded yet.
            ApplyScale(SettingsService.CurrentOrNull()?.UiScale ?? 1f);
            RefreshEventSystem();
        }

        private void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
        private void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;

        private void OnDestroy()
        {
            // Unregisters only when the locator still points here, so a newer canvas registered
            // later stays.
            if (ServiceLocator.TryGet(out UiCanvas current) && current == this)
                ServiceLocator.Unregister<UiCanvas>();
        }

        private void LateUpdate()
        {
            float scale = SettingsService.CurrentOrNull()?.UiScale ?? 1f;
            // Comparing the clamped value means a setting that clamps to the applied one causes no
            // rebuild.
            if (!Mathf.Approximately(SettingsRules.ClampUiScale(scale), _appliedScale))
                ApplyScale(scale);
        }

        private void ApplyScale(float scale)
        {
            _appliedScale = SettingsRules.ClampUiScale(scale);
            _scaler.referenceResolution = ReferenceFor(_appliedScale);
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode) => RefreshEventSystem();

        /// <summary>One active event system at a time; ours stands back for
        /// any other active one.</summary>
        private void RefreshEventSystem()
        {
            if (_eventSystem == null) return;
            bool another = false;
            EventSystem[] all = FindObjectsByType<EventSystem>(FindObjectsSortMode.None);
            foreach (EventSystem e in all)
            {
                // Only another active and enabled EventSystem switches ours off; once it is gone,
                // the next scene load turns ours back on.
                if (e == _eventSystem || !e.isActiveAndEnabled) continue;
                another = true;
                break;
            }
            _eventSystem.gameObject.SetActive(!another);
        }
    }
}
