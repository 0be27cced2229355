using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Краска по кругу выбранных цветов; <see cref="Current"/> — текущий цвет.
    /// </summary>
    public sealed class RendererColorCycler : MonoBehaviour
    {
        [SerializeField] private Renderer _renderer;

        [SerializeField] private Color[] _colors =
        {
            new Color(0.85f, 0.2f, 0.2f), // красный
            new Color(0.2f, 0.7f, 0.25f), // зелёный
            new Color(0.2f, 0.4f, 0.9f),  // синий
            new Color(0.95f, 0.8f, 0.2f)  // жёлтый
        };

        /// <summary>
        /// -1 means not yet used, so the first Next selects colour 0.
        /// </summary>
        private int _index = -1;

        /// <summary>Текущий цвет краски (прозрачный, пока её ещё не брали).</summary>
        public Color Current => _index < 0 ? Color.clear : _colors[_index];

        /// <summary>Следующий цвет палитры.</summary>
        public void Next()
        {
            if (_renderer == null || _colors.Length == 0) return;
            // Wraps around: with 4 colours, index 3 is followed by 0.
            _index = (_index + 1) % _colors.Length;
            // Renderer.material creates a per-renderer material instance, so other objects sharing
            // the material keep their colour.
            _renderer.material.color = _colors[_index];
        }
    }
}
