using UnityEngine;

namespace MineRex.Activities.Naadym
{
    /// <summary>
    /// Полёт стрелы с ветром: позиция считается по формуле равноускоренного движения
    /// (сила тяжести + ветер). Сервер ищет по ней точку попадания, клиенты — позицию
    /// стрелы в полёте.
    /// </summary>
    public static class ArcheryBallistics
    {
        public const float Step = 1f / 120f;
        public const float MaxTime = 4f;

        public static Vector3 PositionAt(Vector3 start, Vector3 velocity, Vector3 wind, float t)
        {
            // Wind is treated as a constant acceleration added to gravity, so the path stays a
            // parabola with a closed form.
            Vector3 a = Physics.gravity + wind;
            return start + velocity * t + 0.5f * a * t * t;
        }

        /// <summary>
        /// Ищет момент, когда стрела пересекает плоскость мишени с лицевой стороны,
        /// шагами <see cref="Step"/> до <see cref="MaxTime"/>. Если стрела раньше ушла
        /// ниже groundY или время вышло — false.
        /// </summary>
        public static bool HitPlane(Vector3 start, Vector3 velocity, Vector3 wind, Vector3 planePoint,
            Vector3 planeNormal, float groundY, out float time, out Vector3 point)
        {
            Vector3 previous = start;
            float prevSide = Vector3.Dot(previous - planePoint, planeNormal);
            // At Step = 1/120 s and MaxTime = 4 s the search checks at most 480 points.
            for (float t = Step; t <= MaxTime; t += Step)
            {
                Vector3 current = PositionAt(start, velocity, wind, t);
                float side = Vector3.Dot(current - planePoint, planeNormal);
                // Only a crossing from the front side (positive along the normal) to the back
                // counts; arrows coming from behind the target are ignored.
                if (prevSide > 0f && side <= 0f)
                {
                    // Linear interpolation inside the step: with prevSide 0.3 and side −0.1, f =
                    // 0.75, so the hit lies three quarters of the way to the current point.
                    float f = prevSide / (prevSide - side);
                    point = Vector3.Lerp(previous, current, f);
                    time = t - Step + Step * f;
                    return true;
                }
                if (current.y < groundY)
                    break;
                previous = current;
                prevSide = side;
            }
            time = 0f;
            point = Vector3.zero;
            return false;
        }

        /// <summary>Очки за попадание в мишень: 10 в центре, к краю диска — до 1, 0 — мимо</summary>
        public static int Points(float distanceFromCenter, float targetRadius)
        {
            if (targetRadius <= 0f || distanceFromCenter > targetRadius)
                return 0;
            // Ten equal rings: with radius 1 m, a hit at 0.25 m gives 10 − 2 = 8; the clamp keeps
            // the edge at 1.
            return Mathf.Clamp(10 - Mathf.FloorToInt(distanceFromCenter / (targetRadius / 10f)), 1, 10);
        }

        /// <summary>Скорость по выдержке: у порога — минимальная, у полного — максимальная</summary>
        public static float Speed(float drawSeconds, NaadymConfig config)
        {
            // Below MinDraw speed is MinSpeed, above FullDraw it is MaxSpeed.
            float t = Mathf.InverseLerp(config.MinDraw, config.FullDraw, drawSeconds);
            return Mathf.Lerp(config.MinSpeed, config.MaxSpeed, t);
        }
    }
}
