using UnityEngine;

namespace MineRex.Cinema
{
    /// <summary>
    /// Чистая геометрия проекции кино: подгонка кадра видео внутрь полотна экрана и выбор размера
    /// видеотекстуры. Вписываемая область определяется соотношением сторон кадра.
    /// </summary>
    public static class CinemaProjection
    {
        /// <summary>
        /// Подгоняет вектор кадра внутрь полотна с сохранением пропорций. aspect — ширина кадра,
        /// делённая на высоту; aspect <= 0 — кадр неизвестен, полотно возвращается как есть.
        /// </summary>
        public static Vector3 FitScale(Vector3 frame, float aspect)
        {
            if (aspect <= 0f)
            {
                return frame;
            }
            var absX = Mathf.Abs(frame.x);
            var absY = Mathf.Abs(frame.y);
            // A frame wider than the video loses width, otherwise height. For example, frame 4×2
            // with aspect 1.5 has ratio 2 > 1.5, giving 3×2. The 0.001 floor avoids dividing by
            // zero.
            if (absX / Mathf.Max(absY, 0.001f) > aspect)
            {
                absX = absY * aspect;
            }
            else
            {
                absY = absX / aspect;
            }
            // Signs are kept, so a mirrored scale stays mirrored.
            return new Vector3(Mathf.Sign(frame.x) * absX, Mathf.Sign(frame.y) * absY, frame.z);
        }

        /// <summary>
        /// Размер видеотекстуры: не больше лимита (но лимит не меньше 64) и не больше источника,
        /// пропорции сохраняются.
        /// </summary>
        public static Vector2Int TextureSize(int width, int height, int limit)
        {
            // For example, 3840×2160 with limit 1920 gives scale 0.5 and 1920×1080. A limit of 10
            // is treated as 64, and zero sizes cannot divide by zero.
            var scale = Mathf.Min(1f, (float)Mathf.Max(64, limit) / Mathf.Max(1, width, height));
            return new Vector2Int(
                Mathf.Max(1, Mathf.RoundToInt(width * scale)),
                Mathf.Max(1, Mathf.RoundToInt(height * scale)));
        }
    }
}
