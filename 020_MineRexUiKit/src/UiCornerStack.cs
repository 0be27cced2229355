using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace MineRex.UiKit
{
    /// <summary>
    /// A corner that owns a vertical stack: anything placed there joins the
    /// stack and takes its place by order, and whether it is showing is its
    /// own affair.
    ///
    /// With no active item the corner counts as zero tall.
    /// </summary>
    public sealed class UiCornerStack : MonoBehaviour
    {
        private const int Margin = 24;
        private const float Spacing = 8f;

        private RectTransform _rect;
        private Canvas _canvas;
        private readonly Dictionary<RectTransform, int> _orders = new();

        internal static UiCornerStack Create(RectTransform parent, UiCorner corner)
        {
            // TopCenter and BottomCenter are neither left nor right, so their horizontal anchor is 0.5 before
            // the right check.
            bool right = corner == UiCorner.TopRight || corner == UiCorner.BottomRight;
            bool topCenter = corner == UiCorner.TopCenter;
            bool bottomCenter = corner == UiCorner.BottomCenter;
            bool top = corner == UiCorner.TopLeft || corner == UiCorner.TopRight || topCenter;
            Vector2 anchor = new(topCenter || bottomCenter ? 0.5f : right ? 1f : 0f, top ? 1f : 0f);

            RectTransform rect = new GameObject(corner.ToString(), typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            // Anchor and pivot share one point, so the stack grows away from its corner as items
            // are added.
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = Vector2.zero;

            VerticalLayoutGroup group = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(UiCornerStack.Margin, UiCornerStack.Margin, UiCornerStack.Margin, UiCornerStack.Margin);
            group.spacing = UiCornerStack.Spacing;
            group.childAlignment = topCenter ? TextAnchor.UpperCenter : bottomCenter ? TextAnchor.LowerCenter
                : top ? (right ? TextAnchor.UpperRight : TextAnchor.UpperLeft)
                : (right ? TextAnchor.LowerRight : TextAnchor.LowerLeft);
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;

            // Sizes the stack to its items, which is what makes its height usable as the occupied
            // corner height.
            ContentSizeFitter fit = rect.gameObject.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            UiCornerStack stack = rect.gameObject.AddComponent<UiCornerStack>();
            stack._rect = rect;
            stack._canvas = parent.GetComponentInParent<Canvas>();
            return stack;
        }

        /// <summary>The item's own fitter is disabled: a ContentSizeFitter on
        /// it and on its parent reschedule each other forever. The corner
        /// holds the control.</summary>
        public void Add(RectTransform item, int order)
        {
            item.SetParent(_rect, false);
            // Adding an item again only updates its order.
            _orders[item] = order;
            if (item.TryGetComponent(out ContentSizeFitter fit)) fit.enabled = false;

            var children = new List<RectTransform>();
            foreach (Transform child in _rect)
                if (child is RectTransform r && _orders.ContainsKey(r)) children.Add(r);
            // Higher order comes first, so it sits at the top of the stack.
            children.Sort((a, b) => _orders[b].CompareTo(_orders[a]));
            // Items not registered here are left out and end up after the ordered ones.
            for (int i = 0; i < children.Count; i++)
                children[i].SetSiblingIndex(i);
        }

        /// <summary>Height of the whole stack in screen pixels, or zero when
        /// no item is active.</summary>
        public float HeightPixels
        {
            get
            {
                foreach (Transform child in _rect)
                {
                    // Any one active child means the whole stack rect counts; inactive items still
                    // inside it are not subtracted.
                    if (!child.gameObject.activeSelf) continue;
                    // Converts canvas units to screen pixels using the canvas scaler's factor.
                    float scale = _canvas != null ? _canvas.scaleFactor : 1f;
                    return _rect.rect.height * scale;
                }
                return 0f;
            }
        }
    }
}
