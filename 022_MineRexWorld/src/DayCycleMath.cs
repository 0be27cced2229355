using UnityEngine;

namespace MineRex.World
{
    public static class DayCycleMath
    {
        public const float HoursPerDay = 24f;

        /// <summary>Час суток: час старта плюс истёкшее время по пропорции.</summary>
        public static float HourAt(float elapsed, float dayLength, float startHour)
        {
            if (dayLength <= 0f)
            {
                // A zero or negative day length freezes time at the start hour instead of dividing
                // by zero.
                return Mathf.Repeat(startHour, HoursPerDay);
            }

            // Example: 360 s elapsed of a 1440 s day from 10:00 gives 10 + 6 = 16:00; Repeat wraps
            // past 24.
            return Mathf.Repeat(startHour + elapsed / dayLength * HoursPerDay, HoursPerDay);
        }

        /// <summary>Высота солнца, градусы: 0 на восходе (06:00), +90 в полдень (12:00), −90 в полночь.</summary>
        public static float SunElevation(float hour) =>
            Mathf.Sin((hour - 6f) / HoursPerDay * 2f * Mathf.PI) * 90f;

        /// <summary>Поворот направленного света: по высоте солнца, затем по азимуту вокруг вертикали.</summary>
        public static Quaternion SunRotation(float hour, float azimuth) =>
            Quaternion.Euler(0f, azimuth, 0f) *
            Quaternion.Euler((hour - 6f) / HoursPerDay * 360f, -90f, 0f);

        /// <summary>
        /// День: 1, когда солнце выше twilight градусов, 0 — ниже −twilight, между ними плавный переход день/ночь.
        /// </summary>
        public static float Daylight(float hour, float twilight)
        {
            float elevation = SunElevation(hour);
            if (twilight <= 0f)
            {
                // With no twilight band day switches instantly at the horizon.
                return elevation > 0f ? 1f : 0f;
            }

            return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-twilight, twilight, elevation));
        }

        /// <summary>
        /// Доля закатных цветов: 1 на горизонте, 0 когда солнце дальше band градусов от горизонта.
        /// </summary>
        public static float Golden(float hour, float band) => band <= 0f
            ? 0f
            : 1f - Mathf.Clamp01(Mathf.Abs(SunElevation(hour)) / band);
    }
}
