/*
 * Tints the renderers of the prop being looked at. While the flag is set, LateUpdate writes a
 * blend of each material's _BaseColor and the tint into that renderer's property block every
 * frame, and clearing the flag removes the block. Only shared materials are read, so no material
 * asset is changed.
 */
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Подсветка предмета, на который смотрят: цвет материала смешивается с оттенком через MaterialPropertyBlock.
    /// Если отрисовщики не заданы, берутся все дочерние.
    /// </summary>
    public sealed class InteractableHighlight : MonoBehaviour
    {
        private static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");

        [SerializeField] private Renderer[] _renderers;
        [SerializeField] private Color _tint = new(1f, 0.92f, 0.5f);
        [SerializeField, Range(0f, 1f)] private float _amount = 0.45f;

        private MaterialPropertyBlock _block;

        public bool IsHighlighted { get; private set; }

        /// <summary>
        /// Clearing passes a null block, which drops every property override on these renderers,
        /// not only the tint.
        /// </summary>
        public void SetHighlighted(bool highlighted)
        {
            IsHighlighted = highlighted;

            // При снятии подсветки возвращаем исходный цвет материала
            if (!highlighted)
                foreach (var r in _renderers)
                    if (r != null) r.SetPropertyBlock(null);
        }

        private void Awake()
        {
            _block = new MaterialPropertyBlock();
            if (_renderers == null || _renderers.Length == 0)
                _renderers = GetComponentsInChildren<Renderer>();
        }

        private void LateUpdate()
        {
            if (!IsHighlighted) return;

            foreach (var r in _renderers)
            {
                // Renderers whose material lacks _BaseColor are skipped and never tinted.
                if (r == null || r.sharedMaterial == null || !r.sharedMaterial.HasProperty(BaseColorId)) continue;

                var baseColor = r.sharedMaterial.GetColor(BaseColorId);

                r.GetPropertyBlock(_block);
                // With the default 0.45 amount and tint, a white base becomes (1, 0.964, 0.775).
                _block.SetColor(BaseColorId, Color.Lerp(baseColor, _tint, _amount));
                r.SetPropertyBlock(_block);
            }
        }
    }
}
