using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Чистая модель вываживания: прогресс добывания и натяжение лески.
    /// Без Unity-времени и ввода: DT и тряска приходят снаружи, поэтому
    /// модель проверяется в редакторных тестах.
    /// </summary>
    public sealed class ReelModel
    {
        public const float DefaultReelSpeed = 0.28f;
        public const float DefaultTensionUp = 0.18f;
        public const float DefaultTensionDown = 0.8f;
        public const float DefaultFishPull = 0.08f;

        private readonly float _difficulty;
        private readonly float _reelSpeed;
        private readonly float _tensionUp;
        private readonly float _tensionDown;
        private readonly float _fishPull;

        public ReelModel(float difficulty, float reelSpeed = DefaultReelSpeed, float tensionUp = DefaultTensionUp,
                         float tensionDown = DefaultTensionDown, float fishPull = DefaultFishPull)
        {
            // Difficulty is clamped to 0..1. The speed and tension rates are used exactly as
            // given.
            _difficulty = Mathf.Clamp01(difficulty);
            _reelSpeed = reelSpeed;
            _tensionUp = tensionUp;
            _tensionDown = tensionDown;
            _fishPull = fishPull;
            // The line starts with some slack already taken up, rather than at zero.
            Tension = 0.2f;
        }

        /// <summary>Добыча: 1 — рыба у берега.</summary>
        public float Progress { get; private set; }
        /// <summary>Леска: 0..1; 1 — оборвалась.</summary>
        public float Tension { get; private set; }

        public bool Caught => Progress >= 1f;
        public bool Snapped => Tension >= 1f;
        public bool Done => Caught || Snapped;

        /// <summary>
        /// Шаг симуляции.
        /// </summary>
        /// <param name="reeling">игрок тянет леску.</param>
        /// <param name="jerk">
        /// 0..1, насколько резко изменился ввод за кадр: 0 при плавном вращении
        /// катушки, до 1 при рывках мышью.
        /// </param>
        public void Step(float deltaTime, bool reeling, float jerk)
        {
            if (Done) { return; }

            // The fish pull ranges from 0.5× to 1.5× the base rate as difficulty goes from 0 to 1.
            float pull = _fishPull * (0.5f + _difficulty);
            if (reeling)
            {
                // At difficulty 1, reeling is half as fast. With the defaults that is 0.14 per
                // second, so a landing takes about 7 s of reeling.
                Progress += _reelSpeed * (1f - 0.5f * _difficulty) * deltaTime;
                // Jerky input adds tension only in proportion to difficulty. At difficulty 0,
                // jerks cost nothing.
                Tension += (_tensionUp * (0.6f + _difficulty) + jerk * 1.2f * _difficulty) * deltaTime;
            }
            else
            {
                Progress -= pull * deltaTime;
                Tension -= _tensionDown * deltaTime;
            }

            // Clamped after every step, so Caught and Snapped become exact 1 and Done stops any
            // further steps.
            Progress = Mathf.Clamp(Progress, 0f, 1f);
            Tension = Mathf.Clamp(Tension, 0f, 1f);
        }
    }
}
