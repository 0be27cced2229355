using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Математика переноски: доля массы на держащего, замедление несущего от веса и от отставания предмета,
    /// скорость броска.
    /// </summary>
    public static class GrabMath
    {
        /// <summary>
        /// Доля массы на одного держащего, кг.
        /// </summary>
        public static float MassShare(float mass, int holders) => holders > 0 ? mass / holders : 0f;

        /// <summary>
        /// The interpolation clamps its input. With a 20 kg share, HeavyMass 40 and minimum 0.45
        /// this gives 0.725, and any share of 40 kg or more gives 0.45.
        /// </summary>
        public static float CarrySpeedMultiplier(float massShare, float heavyMass, float minMultiplier)
        {
            if (massShare <= 0f || heavyMass <= 0f) return 1f;
            return Mathf.Lerp(1f, minMultiplier, massShare / heavyMass);
        }

        /// <summary>Та же кривая по горизонтальному расстоянию между рукой и предметом: тяжёлое отстаёт.</summary>
        public static float TetherMultiplier(float horizontalLag, float startLag, float fullLag, float minMultiplier)
        {
            // A start/full range that is empty or reversed means no slowdown. With lag 0.65, range
            // 0.4–0.9 and minimum 0.1 this gives 0.55.
            if (horizontalLag <= startLag || fullLag <= startLag) return 1f;
            return Mathf.Lerp(1f, minMultiplier, (horizontalLag - startLag) / (fullLag - startLag));
        }

        /// <summary>0 — натяжения нет, 1 — натяжение максимальное.</summary>
        public static float LeashTension(float horizontalLag, float startLag, float fullLag)
        {
            if (horizontalLag <= startLag) return 0f;
            // Unlike TetherMultiplier, an empty range past the start reports full tension.
            if (fullLag <= startLag) return 1f;
            return Mathf.Clamp01((horizontalLag - startLag) / (fullLag - startLag));
        }

        public static float ThrowSpeed(float impulse, float mass, float maxSpeed)
        {
            // Zero or negative mass gives 0 instead of dividing by it.
            if (mass <= 0f) return 0f;
            return Mathf.Min(impulse / mass, maxSpeed);
        }
    }
}
