using UnityEngine;

namespace MineRex.Core
{
    /// <summary>
    /// Первые минуты: подсказка учит маршруту — пройти → найти дом → открыть меню → короткие
    /// советы на время.
    /// </summary>
    public sealed class OnboardingFlow
    {
        public const float MoveMeters = 4f;
        public const float NearHouseMeters = 7f;
        public const float TipsSeconds = 14f;

        /// <summary>
        /// Step only moves forward: Move → FindHouse → OpenMenu → Tips → Done.
        /// </summary>
        public OnboardingStep Step { get; private set; }
        public float Walked { get; private set; }

        /// <summary>
        /// -1 means the tips timer hasn't started; it starts on the first Tick in the Tips step.
        /// </summary>
        private float _tipsStarted = -1f;

        public OnboardingFlow(OnboardingStep start = OnboardingStep.Move)
        {
            Step = start;
        }

        public void AddWalked(float meters)
        {
            // Walking counts only during Move; zero or negative deltas are ignored.
            if (Step == OnboardingStep.Move && meters > 0f) Walked += meters;
        }

        /// <param name="houseDistance">Дистанция до дома по горизонтали; отрицательная — дома нет.</param>
        public void Tick(float houseDistance, bool houseMenuOpened, float now)
        {
            // Меню уже открыто — шаги до него пропускаются, остаются советы.
            if (houseMenuOpened && Step < OnboardingStep.Tips) Step = OnboardingStep.Tips;

            switch (Step)
            {
                case OnboardingStep.Move:
                    if (Walked >= MoveMeters)
                        Step = houseDistance < 0f ? OnboardingStep.Tips : OnboardingStep.FindHouse;
                    break;
                case OnboardingStep.FindHouse:
                    // Example: at 6.5 m Step becomes OpenMenu; at 8 m it waits.
                    if (houseDistance >= 0f && houseDistance <= NearHouseMeters)
                        Step = OnboardingStep.OpenMenu;
                    break;
                case OnboardingStep.Tips:
                    // The timer starts on a Tick, not on entering the step, so 14 s count from
                    // that first Tick.
                    if (_tipsStarted < 0f) _tipsStarted = now;
                    else if (now - _tipsStarted >= TipsSeconds) Step = OnboardingStep.Done;
                    break;
            }
        }

        /// <summary>0 = спереди (W), 1 = справа (D), 2 = сзади (S), 3 = слева (A): сектора по 90°
        /// вокруг взгляда. Цель совсем рядом или взгляд вертикальный — 0.</summary>
        public static int Direction(Vector3 from, Vector3 forward, Vector3 target)
        {
            Vector3 to = target - from;
            to.y = 0f;
            forward.y = 0f;
            // Only XZ is compared; a camera looking straight up or down has no horizontal forward.
            if (to.sqrMagnitude < 0.0001f || forward.sqrMagnitude < 0.0001f) return 0;
            // SignedAngle around up is positive clockwise seen from above, so +90 means right (D).
            float angle = Vector3.SignedAngle(forward, to, Vector3.up);
            // Exactly ±45 counts as forward; exactly ±135 falls through to behind.
            if (angle >= -45f && angle <= 45f) return 0;
            if (angle > 45f && angle < 135f) return 1;
            if (angle < -45f && angle > -135f) return 3;
            return 2;
        }
    }
}
