/*
 * Dresses the main menu view's canvas at runtime. It adds a full-screen backdrop behind
 * everything, restyles the view's panel, buttons and input fields with theme colours, adds a
 * bottom-right version label, and fills static labels from Loc. Apply does the work once and
 * subscribes Relabel to Loc.Changed, so labels follow the language choice. Apply ends by making
 * the form invisible and non-interactive and deactivating the canvas's Title and Version objects.
 * Dispose unsubscribes and destroys the texture and sprite this class created.
 */
using MineRex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MineRex.UI
{
    /// <summary>
    ///     Декор главного меню поверх сцены (документ 9): фон-backdrop, оформление
    ///     панели, версия снизу.
    ///     Все видимые строки берутся из Loc — меняется выбор языка, меняется и здесь.
    /// </summary>
    public sealed class MainMenuDecor : System.IDisposable
    {
        /// <summary>
        /// These names are used both to create objects and to find them, so existing objects are
        /// detected and not duplicated.
        /// </summary>
        private const string BackdropName = "Backdrop";
        private const string VersionName = "Version";
        private readonly MainMenuView _view;
        private Texture2D _backdropTexture;
        private Sprite _backdropSprite;

        public MainMenuDecor(MainMenuView view) => _view = view;

        /// <summary>
        /// Without a parent Canvas, Apply does nothing, including no Loc subscription.
        /// </summary>
        public void Apply()
        {
            Canvas canvas = _view.GetComponentInParent<Canvas>();
            if (canvas == null)
                return;
            AddBackdrop(canvas.transform);
            StylePanel(_view.transform);
            AddVersion(canvas.transform);
            // Relabel runs once before subscribing, so the current language applies immediately.
            Relabel();
            Loc.Changed += Relabel;
            HideForm(canvas.transform);
        }

        /// <summary>
        /// Zero alpha, with interaction and raycasts off, hides the form and blocks clicks while
        /// its GameObject stays active and its scripts keep running. Title and Version are looked
        /// up as direct children of the canvas.
        /// </summary>
        private void HideForm(Transform canvas)
        {
            if (!_view.TryGetComponent(out CanvasGroup group))
                group = _view.gameObject.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = false;
            group.blocksRaycasts = false;
            foreach (string name in new[] { "Title", VersionName })
            {
                Transform t = canvas.Find(name);
                if (t != null)
                    t.gameObject.SetActive(false);
            }
        }

        public void Dispose()
        {
            Loc.Changed -= Relabel;
            if (_backdropSprite != null)
                Object.Destroy(_backdropSprite);
            if (_backdropTexture != null)
                Object.Destroy(_backdropTexture);
        }

        /// <summary>Все статичные строки меню берутся из Loc (документ 10).</summary>
        private void Relabel()
        {
            // Relabel can be invoked by Loc.Changed after the view is destroyed; Unity's null
            // comparison catches that.
            Canvas canvas = _view != null ? _view.GetComponentInParent<Canvas>() : null;
            if (canvas == null)
                return;
            Transform titleRect = canvas.transform.Find("Title");
            if (titleRect != null && titleRect.TryGetComponent(out TMP_Text title))
            {
                // The subtitle goes on a second line, shrunk and recoloured with TextMeshPro
                // rich-text tags.
                title.text = Loc.T("menu.title") + "\n" +
                             "<size=35%><color=#E8D9C0>" + Loc.T("menu.subtitle") + "</color></size>";
                title.color = UiTheme.Accent;
                title.fontStyle = FontStyles.Bold;
                title.alignment = TextAlignmentOptions.Center;
            }

            SetText(_view.transform, "NameLabel", Loc.T("menu.name"));
            SetText(_view.transform, "AddressLabel", Loc.T("menu.address"));
            SetText(_view.transform, "HostButton", Loc.T("menu.host"));
            SetText(_view.transform, "JoinButton", Loc.T("menu.join"));
            SetText(canvas.transform, VersionName, Loc.T("menu.version", Application.version));
        }

        private void AddBackdrop(Transform canvas)
        {
            // When a backdrop already exists, no texture or sprite is created, and Dispose has
            // nothing to destroy.
            if (canvas.Find(BackdropName) != null)
                return;
            _backdropTexture = MenuBackdrop.CreateTexture(7);
            // The sprite uses the 480 by 270 region starting at the texture's origin, with a
            // centred pivot.
            _backdropSprite = Sprite.Create(_backdropTexture,
                new Rect(0, 0, 480, 270), new Vector2(0.5f, 0.5f));
            GameObject go = new GameObject(BackdropName, typeof(RectTransform), typeof(Image));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(canvas, false);
            // As the first sibling, the backdrop draws behind all other canvas content, and the
            // anchors and offsets below stretch it to the canvas's full size.
            rect.SetAsFirstSibling();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            Image image = go.GetComponent<Image>();
            image.sprite = _backdropSprite;
            image.preserveAspect = false;
            // The backdrop does not catch clicks, so input passes through to the menu.
            image.raycastTarget = false;
        }

        private static void StylePanel(Transform panel)
        {
            if (!panel.TryGetComponent(out Image image))
                image = panel.gameObject.AddComponent<Image>();
            image.color = UiTheme.Panel;
            image.raycastTarget = false;
            if (panel.TryGetComponent(out VerticalLayoutGroup layout))
                layout.padding = new RectOffset(28, 28, 22, 22);
            // The true argument includes inactive children, so hidden widgets get the theme too.
            foreach (TMP_Text text in panel.GetComponentsInChildren<TMP_Text>(true))
                text.color = UiTheme.Text;
            foreach (Button button in panel.GetComponentsInChildren<Button>(true))
            {
                ColorBlock colors = button.colors;
                colors.normalColor = UiTheme.ButtonColor;
                colors.highlightedColor = UiTheme.ButtonHover;
                colors.pressedColor = UiTheme.ButtonActive;
                colors.selectedColor = UiTheme.ButtonHover;
                colors.disabledColor = new Color(0.30f, 0.28f, 0.26f, 0.6f);
                button.colors = colors;
                // With the colour-tint transition, the tints are multiplied with the graphic's own
                // colour; white lets the theme colours show as given.
                if (button.targetGraphic is Image background)
                    background.color = Color.white;

                TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
                if (label != null)
                    label.fontStyle = FontStyles.Bold;
            }

            foreach (TMP_InputField field in panel.GetComponentsInChildren<TMP_InputField>(true))
            {
                // Input fields get a light background and dark text, and the placeholder uses the
                // same dark colour at 45% alpha.
                if (field.targetGraphic is Image background)
                    background.color = new Color(0.96f, 0.93f, 0.88f);
                if (field.textComponent != null)
                    field.textComponent.color = new Color(0.12f, 0.09f, 0.07f);
                if (field.placeholder is TMP_Text placeholder)
                    placeholder.color = new Color(0.12f, 0.09f, 0.07f, 0.45f);
            }
        }

        /// <summary>Строка версии снизу справа.</summary>
        private static void AddVersion(Transform canvas)
        {
            if (canvas.Find(VersionName) != null)
                return;
            GameObject go = new GameObject(VersionName, typeof(RectTransform));
            RectTransform rect = (RectTransform)go.transform;
            rect.SetParent(canvas, false);
            // Pivot and anchors sit at the bottom-right corner, and the label is placed 16 units
            // left of it and 12 up.
            rect.pivot = rect.anchorMax = rect.anchorMin = new Vector2(1f, 0f);
            rect.anchoredPosition = new Vector2(-16f, 12f);
            rect.sizeDelta = new Vector2(500f, 30f);
            // The label starts empty; Relabel fills it with the version text.
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.BottomRight;
            text.color = UiTheme.TextDim;
            text.raycastTarget = false;
        }

        private static void SetText(Transform root, string name, string value)
        {
            // Only direct children are searched, by name. Missing objects or labels are skipped
            // silently.
            Transform t = root.Find(name);
            if (t == null)
                return;
            TMP_Text text = t.GetComponent<TMP_Text>();
            // Button labels usually live on a child object, so descendants are searched too,
            // inactive ones included.
            if (text == null)
                text = t.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
                text.text = value;
        }
    }
}
