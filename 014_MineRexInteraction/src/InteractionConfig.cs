/*
 * Settings for the interaction ray: how far from the eyes objects can be reached and which layers
 * the ray hits, all layers by default.
 */
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Настройки дотягивания до интерактивных объектов.
    /// </summary>
    [CreateAssetMenu(fileName = "InteractionConfig", menuName = "MineRex/Interaction/Interaction Config")]
    public sealed class InteractionConfig : ScriptableObject
    {
        [Tooltip("Дотягиваемся до объекта на таком расстоянии от глаз, м")]
        [SerializeField, Min(0.1f)] private float _reach = 2.2f;

        [Tooltip("Что луч видит (стены тоже — они загораживают объекты)")]
        [SerializeField] private LayerMask _mask = ~0;

        public float Reach => _reach;
        public LayerMask Mask => _mask;
    }
}
