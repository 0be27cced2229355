/*
 * Shows a bottom-right HUD bar for the bound PlayerMovement's sprint stamina, only while stamina
 * is enabled and below full. The bar is created on the first frame it is needed, then shown,
 * hidden and recoloured in each Update. Disabling the component hides the bar, and destroying the
 * component destroys it.
 */
using MineRex.Core;
using MineRex.UiKit;
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>Полоска запаса бега — только когда запас реально тратится.</summary>
    public sealed class StaminaHud : MonoBehaviour
    {
        public const int Order = 15;

        private const float BarWidth = 220f;
        private const float BarHeight = 10f;

        private PlayerMovement _movement;
        private UiBar _bar;

        public bool IsShown
        {
            get { return _bar != null && _bar.gameObject.activeSelf; }
        }

        public void Bind(PlayerMovement movement)
        {
            _movement = movement;
        }

        private void Update()
        {
            SprintStamina stamina = _movement != null ? _movement.Stamina : null;
            // A full reserve hides the bar, and the small margin counts near-full values as full.
            bool show = stamina != null && stamina.Enabled && stamina.Value < 0.999f;

            if (_bar == null)
            {
                // No bar is built until stamina is first actually spent.
                if (!show)
                    return;

                UiCanvas ui = UiCanvas.GetOrCreate();
                _bar = UiBuilder.Bar(ui.Layer(UiLayer.Hud), "Stamina", BarWidth, BarHeight);
                ui.Corner(UiCorner.BottomRight).Add((RectTransform)_bar.transform, Order);
            }

            if (_bar.gameObject.activeSelf != show)
                _bar.gameObject.SetActive(show);

            if (!show)
                return;

            // The Danger colour marks the lockout period during which Tick refuses to sprint; the
            // label text is left empty.
            _bar.Set(stamina.Value,
                stamina.Exhausted ? UiTheme.Danger : UiTheme.Accent,
                string.Empty);
        }

        private void OnDisable()
        {
            if (_bar != null)
                _bar.gameObject.SetActive(false);
        }

        private void OnDestroy()
        {
            if (_bar != null)
                Destroy(_bar.gameObject);
        }
    }
}
