/*
 * Represents one player spot on the stage: the stand transform the player is moved to, a text
 * plate, and a button whose position and colour can be changed. Its setters skip work when nothing
 * changes. SetButtonOffset remembers the button's first local position, so offsets never add up.
 */
using TMPro;
using UnityEngine;

namespace MineRex.Activities.Quiz
{
    /// <summary>Место на сцене: стойка, где кнопка, счёт и место игрока.</summary>
    public sealed class QuizPodium : MonoBehaviour
    {
        [SerializeField] int _index;

        [Tooltip("Где стоит игрок (на эту точку его переносит активность)")]
        [SerializeField] Transform _stand;
        [SerializeField] TMP_Text _plate;
        [SerializeField] Renderer _buttonRenderer;

        static readonly int ColorId = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// The last colour applied. Because it starts as clear, a first request for clear is
        /// skipped.
        /// </summary>
        Color _currentColor = Color.clear;
        MaterialPropertyBlock _block;

        Vector3 _buttonHome;
        bool _homeKnown;

        public int Index => _index;
        public Transform Stand => _stand;

        /// <summary>Сдвиг кнопки от её исходной локальной позиции.</summary>
        public void SetButtonOffset(float offset)
        {
            if (_buttonRenderer == null) return;
            var tr = _buttonRenderer.transform;
            // The home position is captured on the first call, so an offset of 0.2 always means
            // home plus 0.2 along the parent's x axis, whatever offset was set before.
            if (!_homeKnown) { _buttonHome = tr.localPosition; _homeKnown = true; }
            tr.localPosition = _buttonHome + Vector3.right * offset;
        }

        public void SetPlate(string text)
        {
            // Assigns only when the text differs, so calling it every frame does not rewrite the
            // label.
            if (_plate != null && _plate.text != text) _plate.text = text;
        }

        /// <summary>Подсветка кнопки — не материал-ассет, а MaterialPropertyBlock.</summary>
        public void SetButtonColor(Color color)
        {
            if (_buttonRenderer == null || color == _currentColor) return;
            _currentColor = color;
            if (_block == null) _block = new MaterialPropertyBlock();
            // The existing block is read first so other per-renderer overrides in it are kept;
            // only _BaseColor changes.
            _buttonRenderer.GetPropertyBlock(_block);
            _block.SetColor(ColorId, color);
            _buttonRenderer.SetPropertyBlock(_block);
        }
    }
}
