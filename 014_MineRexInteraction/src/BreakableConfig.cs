/*
 * Holds the tunable numbers for breakable props as an editor-created asset: the impact speed that
 * breaks a prop, a grace period after spawn, and the count, relative size, scatter speed and
 * lifetime of the shards. At runtime the values are only read, through the properties.
 */
using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Хрупкость предмета. Падение с высоты рук — около 5 м/с, броски — заметно быстрее.
    /// </summary>
    [CreateAssetMenu(fileName = "BreakableConfig", menuName = "MineRex/Interaction/Breakable Config")]
    public sealed class BreakableConfig : ScriptableObject
    {
        [Tooltip("Скорость удара, м/с, при которой предмет бьётся (падение с рук ≈ 5 м/с)")]
        [SerializeField, Min(0f)] private float _breakSpeed = 4f;
        [Tooltip("Первые секунды после появления удары не считаются — предмет «устраивается» на месте")]
        [SerializeField, Min(0f)] private float _armDelay = 0.3f;

        [Header("Осколки")]
        [SerializeField, Min(1)] private int _fragmentCount = 8;
        [Tooltip("Размер осколка относительно размера предмета")]
        [SerializeField, Range(0.05f, 1f)] private float _fragmentScale = 0.35f;
        [Tooltip("Разлёт осколков, м/с")]
        [SerializeField, Min(0f)] private float _scatterSpeed = 2f;
        [Tooltip("Через сколько секунд осколки исчезают")]
        [SerializeField, Min(0.1f)] private float _fragmentLifetime = 6f;

        public float BreakSpeed => _breakSpeed;
        public float ArmDelay => _armDelay;
        public int FragmentCount => _fragmentCount;
        public float FragmentScale => _fragmentScale;
        public float ScatterSpeed => _scatterSpeed;
        public float FragmentLifetime => _fragmentLifetime;
    }
}
