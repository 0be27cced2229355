using System;
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Log
{
    /// <summary>
    /// Чистая игровая арифметика бревна — без сервера и сцены.
    /// </summary>
    public static class LogMath
    {
        /// <summary>
        /// Угол, пройденный бревном к моменту t при разгоне
        /// speed = min(startSpeed + acceleration × t, maxSpeed).
        /// </summary>
        public static float AngleAt(float t, float startSpeed, float acceleration, float maxSpeed)
        {
            // Negative time counts as the rest position with no rotation.
            if (t <= 0f)
                return 0f;
            if (acceleration <= 0f || startSpeed >= maxSpeed)
                return Mathf.Min(startSpeed, maxSpeed) * t;                              // Ровное вращение

            // The speed reaches its cap after this many seconds. With the defaults, (160 − 50) /
            // 2.5 = 44 s.
            float toMax = (maxSpeed - startSpeed) / acceleration;                        // Сколько секунд до предела
            if (t <= toMax)
                return startSpeed * t + 0.5f * acceleration * t * t;                     // Ещё разгоняется
            // This is the angle at the end of the ramp plus a linear part at max speed. With the
            // defaults, at t = 50 the result is 2200 + 2420 + 960 = 5580°.
            return startSpeed * toMax + 0.5f * acceleration * toMax * toMax
                   + maxSpeed * (t - toMax);                                             // Дальше с постоянной скоростью
        }

        /// <summary>
        /// Моменты разворотов до horizon: интервал до каждого следующего случаен в [minGap, maxGap]
        /// и берётся из генератора с зерном seed — одно зерно даёт одни и те же моменты.
        /// </summary>
        public static void ReversalTimes(int seed, float minGap, float maxGap, float horizon, List<float> into)
        {
            // The list is filled in ascending order and is cleared first, so callers can reuse the
            // same buffer.
            into.Clear();
            if (minGap <= 0f || maxGap < minGap)
                return;
            System.Random random = new System.Random(seed);
            float t = 0f;
            while (true)
            {
                t += minGap + (float)random.NextDouble() * (maxGap - minGap);           // До следующего разворота
                if (t > horizon)
                    return;
                into.Add(t);
            }
        }

        /// <summary>Угол бревна с разворотами: после каждого разворота набег по разгону идёт в обратную сторону.</summary>
        public static float AngleWithReversals(
            float t, float startSpeed, float acceleration, float maxSpeed, IReadOnlyList<float> reversals)
        {
            float angle = 0f;
            float fromTime = 0f;
            float direction = 1f;

            if (reversals != null)
            {
                foreach (float rt in reversals)
                {
                    // The reversal list must be ascending, because the loop stops at the first
                    // time at or after t.
                    if (rt >= t)
                        break;
                    angle += direction * (AngleAt(rt, startSpeed, acceleration, maxSpeed)
                             - AngleAt(fromTime, startSpeed, acceleration, maxSpeed));
                    fromTime = rt;
                    direction = -direction;
                }
            }

            // Taking the max with fromTime keeps the last stretch from going negative.
            return angle + direction * (AngleAt(Mathf.Max(t, fromTime), startSpeed, acceleration, maxSpeed)
                                        - AngleAt(fromTime, startSpeed, acceleration, maxSpeed));
        }

        /// <summary>+1 или -1: в какую сторону бревно вращается в момент time.</summary>
        public static int DirectionAt(float t, IReadOnlyList<float> reversals)
        {
            int direction = 1;
            if (reversals != null)
                foreach (float rt in reversals)
                {
                    if (rt >= t)
                        break;
                    direction = -direction;
                }
            return direction;
        }

        /// <summary>Секунд до следующего запланированного разворота; бесконечность, если их больше нет.</summary>
        public static float TimeToNextReversal(float t, IReadOnlyList<float> reversals)
        {
            if (reversals != null)
                foreach (float rt in reversals)
                    if (rt >= t)
                        return rt - t;
            return float.PositiveInfinity;
        }

        /// <summary>Радиус помоста: полный до delay секунд, дальше сужается по speed, но не меньше minRadius.</summary>
        public static float PlatformRadius(float t, float fullRadius, float delay, float speed, float minRadius)
        {
            float shrunk = fullRadius - Mathf.Max(0f, t - delay) * Mathf.Max(0f, speed);
            return Mathf.Clamp(shrunk, Mathf.Min(minRadius, fullRadius), fullRadius);
        }

        public static float AngleOf(Vector3 offset)
            => Vector3.SignedAngle(Vector3.right, new Vector3(offset.x, 0f, offset.z), Vector3.up);

        /// <summary>
        /// Угловая полуширина зоны попадания, в градусах: на расстоянии radius от оси бревно
        /// задевает игрока, если ближе logRadius + playerRadius.
        /// </summary>
        public static float HalfWidth(float radius, float logRadius, float playerRadius)
            => Mathf.Atan2(logRadius + playerRadius, Mathf.Max(radius, 0.01f)) * Mathf.Rad2Deg;

        /// <summary>
        /// Задело ли бревно (оба его конца) за шаг от <paramref name="from"/> до <paramref name="to"/>
        /// игрока под углом playerAngle: проверяется вся пройденная дуга, а не только конечный угол.
        /// </summary>
        public static bool SweepHits(float from, float to, float playerAngle, float halfWidth)
        {
            float swept = Mathf.Abs(to - from);
            float start = Mathf.Min(from, to);
            for (int side = 0; side < 2; side++)
            {
                // The two sides are the two ends of the log, 180° apart.
                float edge = start + side * 180f;
                // d1 is the angle from the edge to the start of the player's zone in the direction
                // of travel. A hit happens if the sweep reaches that zone, or if the edge already
                // lies inside the zone (d2).
                float d1 = Mathf.Repeat(playerAngle - halfWidth - edge, 360f);
                float d2 = Mathf.Repeat(edge - (playerAngle - halfWidth), 360f);
                if (d1 <= swept || d2 <= 2f * halfWidth)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Попал ли игрок хоть в одну из axes осей ротора за шаг (от 1 до 3);
        /// ось k сдвинута на k·180/axes от основной.
        /// </summary>
        public static bool SweepAxesHits(
            float from, float to, float playerAngle, float halfWidth, int axes)
        {
            // Axes are spread evenly over 180°. With 3 axes the offsets are 0°, 60° and 120°, and
            // each axis covers both ends.
            axes = Mathf.Clamp(axes, 1, 3);
            for (int axis = 0; axis < axes; axis++)
                if (SweepHits(from + axis * (180f / axes), to + axis * (180f / axes),
                             playerAngle, halfWidth))
                    return true;
            return false;
        }

        /// <summary>
        /// События одного раунда на одной оси времени: свои развороты, судейские развороты
        /// и ускорения. Отсортированы по времени — дальше работают обычным проходом.
        /// </summary>
        public static void MergeEvents(
            IReadOnlyList<float> reversals, IReadOnlyList<float> judgeReversals,
            IReadOnlyList<float> judgeSurges, List<LogEvent> into)
        {
            into.Clear();
            Append(reversals, LogEventKind.Reverse, into);
            Append(judgeReversals, LogEventKind.Reverse, into);
            Append(judgeSurges, LogEventKind.Surge, into);
            // The sort puts the events in order for AngleWithEvents and the other passes that stop
            // at the first event at or after t.
            into.Sort((a, b) => a.Time.CompareTo(b.Time));
        }

        private static void Append(IReadOnlyList<float> times, LogEventKind kind, List<LogEvent> into)
        {
            if (times == null)
                return;
            for (int i = 0; i < times.Count; i++)
                into.Add(new LogEvent(times[i], kind));
        }

        /// <summary>Скорость разгона в момент t без судейских ускорений.</summary>
        public static float BaseSpeedAt(float t, float startSpeed, float acceleration, float maxSpeed)
        {
            if (acceleration <= 0f || startSpeed >= maxSpeed)
                return Mathf.Min(startSpeed, maxSpeed);
            return Mathf.Min(startSpeed + acceleration * Mathf.Max(0f, t), maxSpeed);
        }

        /// <summary>
        /// Угол бревна с событиями одного раунда: между моментами угловой ход идёт по рампе,
        /// разворот меняет направление, ускорение увеличивает множитель скорости.
        /// Событий нет — результат тот же, что у обычной формулы.
        /// </summary>
        public static float AngleWithEvents(
            float t, float startSpeed, float acceleration, float maxSpeed,
            IReadOnlyList<LogEvent> events, float surgeFactor, float maxMultiplier)
        {
            float angle = 0f;
            float fromTime = 0f;                                                         // С какого момента ещё считается
            float direction = 1f;
            float multiplier = 1f;

            if (events != null)
                foreach (LogEvent ev in events)
                {
                    if (ev.Time >= t)
                        break;
                    // Each stretch between events takes its angle from the same base ramp and
                    // scales it by the current multiplier. A surge therefore changes the speed but
                    // keeps the acceleration curve.
                    angle += direction * multiplier * (
                        AngleAt(ev.Time, startSpeed, acceleration, maxSpeed)
                        - AngleAt(fromTime, startSpeed, acceleration, maxSpeed));
                    fromTime = ev.Time;
                    if (ev.Kind == LogEventKind.Reverse)
                        direction = -direction;
                    else
                        multiplier = Mathf.Min(multiplier * surgeFactor,
                            Mathf.Max(1f, maxMultiplier));
                }

            return angle + direction * multiplier * (
                   AngleAt(Mathf.Max(t, fromTime), startSpeed, acceleration, maxSpeed)
                   - AngleAt(fromTime, startSpeed, acceleration, maxSpeed));
        }

        /// <summary>±1: направление вращения в момент t с учётом разворотов.</summary>
        public static int DirectionAtEvents(float t, IReadOnlyList<LogEvent> events)
        {
            int direction = 1;
            if (events != null)
                foreach (LogEvent ev in events)
                {
                    if (ev.Time >= t)
                        break;
                    if (ev.Kind == LogEventKind.Reverse)
                        direction = -direction;
                }
            return direction;
        }

        /// <summary>Множитель скорости от судейских ускорений к моменту t (1, 1.2, 1.44, ...).</summary>
        public static float SpeedMultiplierAt(
            float t, IReadOnlyList<LogEvent> events, float surgeFactor, float maxMultiplier)
        {
            float multiplier = 1f;
            if (events != null)
                foreach (LogEvent ev in events)
                {
                    if (ev.Time >= t)
                        break;
                    if (ev.Kind == LogEventKind.Surge)
                        multiplier = Mathf.Min(multiplier * surgeFactor, Mathf.Max(1f, maxMultiplier));
                }
            return multiplier;
        }

        /// <summary>Секунд до ближайшего события вида kind; бесконечность — таких больше нет.</summary>
        public static float TimeToNext(float t, IReadOnlyList<LogEvent> events, LogEventKind kind)
        {
            if (events != null)
                foreach (LogEvent ev in events)
                    if (ev.Kind == kind && ev.Time >= t)
                        return ev.Time - t;
            return float.PositiveInfinity;
        }

        /// <summary>
        /// Задевает ли балка тело: низкую — тот, чьи ступни не выше её верха; высокую — стоящий,
        /// присевший проходит под ней.
        /// </summary>
        public static bool BeamTouchesBody(
            bool highBeam, float feetHeight, float headHeight,
            float lowBeamTop, float highBeamBottom, float highBeamTop)
        {
            // A low beam is cleared only by jumping. Head height plays no part.
            if (!highBeam)
                return feetHeight <= lowBeamTop;
            return feetHeight < highBeamTop && headHeight > highBeamBottom;                 // Присевший голову под балкой пронесёт
        }

        /// <summary>
        /// Попал ли игрок в ось axis ротора за шаг; ось сдвинута на axis·180/axes от основной.
        /// </summary>
        public static bool SweepAxisHits(float from, float to, float playerAngle, float halfWidth,
                                         int axis, int axes)
        {
            axes = Mathf.Clamp(axes, 1, 3);
            float shift = axis * (180f / axes);
            return SweepHits(from + shift, to + shift, playerAngle, halfWidth);
        }

        /// <summary>Высокая ли ось: её бит в маске.</summary>
        public static bool IsHighAxis(int mask, int axis)
            => axis >= 0 && axis < 31 && (mask & (1 << axis)) != 0;

        /// <summary>
        /// Множитель силы удара бревном от скорости его конца: обычная скорость — базовая
        /// сила, быстрее — сильнее, в разумных границах.
        /// </summary>
        public static float ImpactScale(float tipSpeed, float referenceSpeed, float min, float max)
            => Mathf.Clamp(tipSpeed / Mathf.Max(0.01f, referenceSpeed), Mathf.Min(min, max),
                           Mathf.Max(min, max));

        /// <summary>
        /// Направление сметания в точке offset: касательная к окружности вращения, знак — по direction.
        /// </summary>
        public static Vector3 SweepDirection(Vector3 offset, float direction)
        {
            Vector3 radial = new Vector3(offset.x, 0f, offset.z);
            // When the offset is at the center, the radial vector is zero and the resulting
            // direction is zero.
            return Vector3.Cross(Vector3.up, radial).normalized * Mathf.Sign(direction);
        }
    }
}
