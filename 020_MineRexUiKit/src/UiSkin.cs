/*
 * Generates the UI's sprites in code and holds its shared colours, font sizes and key markup. Each
 * sprite property builds its sprite through Make on first read and keeps it in a static field. The
 * null test uses Unity's object comparison, so a destroyed sprite is built again on the next read.
 * Make paints a 16x16 texture with a flat fill and a three-pixel stripe at the top or bottom, and
 * wraps it as a nine-slice sprite.
 */
using MineRex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace MineRex.UiKit
{
    /// <summary>
    /// Sprites are generated in code: a flat fill with a stripe along one
    /// edge, built a pixel at a time.
    /// </summary>
    public static class UiSkin
    {
        public static readonly Color Health = new(0.36f, 0.72f, 0.30f);
        private static readonly Color HelpBoxColor = new(0f, 0f, 0f, 0.78f);
        private static readonly Color CardColor = new(0.05f, 0.05f, 0.06f, 1f);
        private static readonly Color KeycapColor = new(0.86f, 0.84f, 0.80f, 1f);
        private static readonly Color KeycapEdge = new(0.45f, 0.43f, 0.40f, 1f);
        /// <summary>
        /// Using the same colour for fill and stripe makes HelpBox and Card flat boxes with no
        /// visible edge.
        /// </summary>
        public static Sprite HelpBox => _helpBox != null ? _helpBox : _helpBox = Make(HelpBoxColor, HelpBoxColor, true);
        public static Sprite Card => _card != null ? _card : _card = Make(CardColor, CardColor, true);
        /// <summary>
        /// Keycap gets a darker stripe along its bottom edge.
        /// </summary>
        public static Sprite Keycap => _keycap != null ? _keycap : _keycap = Make(KeycapColor, KeycapEdge, false);

        public const float FontHud = 26f;
        public const float FontBody = 28f;
        public const float FontTitle = 40f;
        public const float FontSmall = 22f;
        public const float FontHuge = 44f;
        public const float FontHint = 20f;

        private const int TextureSize = 16;
        private const int StripePixels = 3;
        private const float PixelsPerUnit = 50f;

        private static Sprite _panel, _button, _buttonHover, _buttonDisabled, _buttonPressed, _track, _knob;
        private static Sprite _bar, _helpBox, _keycap, _card;

        public static Sprite Panel => _panel != null ? _panel : _panel = Make(UiTheme.Panel, UiTheme.Accent, true);
        public static Sprite Button => _button != null ? _button : _button = Make(UiTheme.ButtonColor, UiTheme.Accent * 0.8f, false);

        public static Sprite ButtonDisabled => _buttonDisabled != null ? _buttonDisabled
            : _buttonDisabled = Make(new Color(0.12f, 0.12f, 0.13f, 1f), new Color(0.24f, 0.24f, 0.25f, 1f), false);
        public static Sprite ButtonHover => _buttonHover != null ? _buttonHover : _buttonHover = Make(UiTheme.ButtonHover, UiTheme.Accent, false);
        public static Sprite ButtonPressed => _buttonPressed != null ? _buttonPressed : _buttonPressed = Make(UiTheme.ButtonActive, UiTheme.Accent, false);

        /// <summary>A key name, bold in the accent colour.</summary>
        public static string Key(string key)
        {
            // Only RGB goes into the tag, so the accent's alpha is ignored; Key("E") gives a bold
            // E coloured with the accent hex.
            return "<b><color=#" + ColorUtility.ToHtmlStringRGB(UiTheme.Accent) + ">" + key + "</color></b>";
        }
        public static Sprite Track => _track != null ? _track
            : _track = Make(new Color(0.18f, 0.13f, 0.10f, 0.95f), UiTheme.Accent * 0.6f, false);

        /// <summary>White, to be tinted by the image colour.</summary>
        public static Sprite Bar => _bar != null ? _bar : _bar = Make(Color.white, Color.white, false);
        public static Sprite Knob => _knob != null ? _knob : _knob = Make(UiTheme.Accent, UiTheme.Accent, false);

        /// <summary>Stripe along the top edge when <paramref name="top"/>,
        /// else along the bottom.</summary>
        private static Sprite Make(Color fill, Color stripe, bool top)
        {
            // Point filtering keeps the stripe edge hard, and the flags keep the texture out of
            // the hierarchy and out of saved scenes.
            Texture2D tex = new(TextureSize, TextureSize, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };

            Color[] px = new Color[TextureSize * TextureSize];
            for (int y = 0; y < TextureSize; y++)
            {
                // Row 0 is the bottom of the texture: with top, rows 13 to 15 form the stripe,
                // otherwise rows 0 to 2.
                bool onStripe = top ? y >= TextureSize - StripePixels : y < StripePixels;
                for (int x = 0; x < TextureSize; x++)
                    px[y * TextureSize + x] = onStripe ? stripe : fill;
            }
            tex.SetPixels(px);
            // SetPixels only changes the CPU copy; Apply uploads it for rendering.
            tex.Apply();

            // Four-pixel borders keep the stripe at the edge when sliced.
            float bx = 4f, bz = top ? 4f : 4f, by = 4f, bw = top ? 4f : 4f;
            // Borders run left, bottom, right, top; 4 pixels on each side cover the 3-pixel
            // stripe, so slicing stretches only the middle and the stripe keeps its width, with 50
            // pixels per unit and a centre pivot.
            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, TextureSize, TextureSize), new Vector2(0.5f, 0.5f),
                PixelsPerUnit, 0, SpriteMeshType.FullRect, new Vector4(bx, bz, by, bw));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }
}
