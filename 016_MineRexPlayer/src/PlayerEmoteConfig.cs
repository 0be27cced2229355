using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Настройки эмоций игрока. Сами эмоции — анимации в контроллере,
    /// здесь только параметры отмены и формат.
    /// Создание ассета: MineRex/Player/Emote Config.
    /// </summary>
    [CreateAssetMenu(fileName = "PlayerEmoteConfig",
        menuName = "MineRex/Player/Emote Config")]
    public sealed class PlayerEmoteConfig : ScriptableObject
    {
        /// <summary>
        /// Compared against the magnitude of the move vector, so a value of 0.2 ignores small stick
        /// drift; keep it within the 0..1 range of the input.
        /// </summary>
        public float CancelInputThreshold => _cancelInputThreshold;
        public bool ThirdPersonDuringEmote => _thirdPersonDuringEmote;
        /// <summary>
        /// Measured in seconds from the emote start; a value of zero lets leftover movement cancel
        /// the emote on its first frame.
        /// </summary>
        public float CancelGraceTime => _cancelGraceTime;

        [Tooltip("Ввод движения сильнее этого прерывает эмоцию")]
        [SerializeField] [Range(0f, 1f)] private float _cancelInputThreshold = 0.2f;
        [Tooltip("Переключать камеру в третье лицо на время эмоции — чтобы видеть себя")]
        [SerializeField] private bool _thirdPersonDuringEmote = true;
        [Tooltip("Первые секунды после старта эмоцию не прерывает остаточное движение")]
        [SerializeField] [Min(0f)] private float _cancelGraceTime = 0.2f;
    }
}
