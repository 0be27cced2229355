using System;

namespace MineRex.Activities
{
    /// <summary>
    /// «Зажать на N секунд»: таймер чисто локального UI.
    /// </summary>
    public sealed class HoldToConfirm
    {
        private float _held;
        private bool _fired;

        public HoldToConfirm(float seconds)
        {
            Seconds = seconds;
        }

        public float Seconds { get; }

        /// <summary>Сколько набрано: 0..1 — для заполнения круга в HUD.</summary>
        public float Progress => Seconds <= 0f ? (_held > 0f ? 1f : 0f) : Math.Min(1f, _held / Seconds);

        /// <summary>
        /// Продвинуть таймер. true — зажато до конца; дальше, пока клавишу не отпустили,
        /// снова и снова будет false, чтобы выбор ушёл ровно один раз.
        /// </summary>
        public bool Update(bool pressed, float deltaTime)
        {
            // Releasing the key resets both the time and the fired flag, so each press can confirm
            // at most once.
            if (!pressed)
            {
                _held = 0f;
                _fired = false;
                return false;
            }
            if (_fired)
            {
                return false;
            }
            _held += deltaTime;
            // With Seconds 1 and frames of 0.4, the third pressed frame reaches 1.2 and fires.
            if (_held < Seconds)
            {
                return false;
            }
            _fired = true;
            return true;
        }
    }
}
