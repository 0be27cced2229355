using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Вид толоба без сети: доезжает и доворачивается к позиции, показывает тело стоя, сидя или лёжа
    /// и облачко речи над головой.
    /// </summary>
    public static class TolobView
    {
        /// <summary>Имя объекта, который садится и встаёт.</summary>
        public const string BodyName = "Body";

        /// <summary>Имя тела стоя.</summary>
        public const string StandModelName = "Art";

        /// <summary>Имя тела сидя — параллельное с <see cref="StandModelName"/>.</summary>
        public const string SitModelName = "ArtSit";

        /// <summary>Имя облачка речи.</summary>
        public const string BubbleName = "Bubble";

        /// <summary>Ключ дыма толоба.</summary>
        public const string SmokeKey = "rayon.tolob.smoke";

        /* Поза лёжа: тело повёрнуто на -90° по X и приподнято над полом. */
        private static readonly Quaternion Lying = Quaternion.Euler(-90f, 0f, 0f);
        /// <summary>
        /// Height of the body above the floor while lying, in metres.
        /// </summary>
        private const float LyingLift = 0.16f;

        /// <summary>
        /// <paramref name="deltaTime"/> — шаг сглаживания позиции, поворота и тел.
        /// </summary>
        public static void Show(Transform tolob, Vector3 position, float yaw, bool sitting, bool talking,
            float deltaTime, byte state = 0)
        {
            if (tolob == null) return;

            /* Скорость — по сдвигу тела за этот шаг. */
            Vector3 previous = tolob.position;
            // Exponential smoothing that does not depend on frame rate; at 60 fps about 18% of the
            // remaining gap is closed each frame.
            tolob.position = Vector3.Lerp(tolob.position, position, 1f - Mathf.Exp(-12f * deltaTime));
            tolob.rotation = Quaternion.Slerp(tolob.rotation, Quaternion.Euler(0f, yaw, 0f),
                1f - Mathf.Exp(-10f * deltaTime));

            // States 1 and 2 mean lying, matching FellDown.
            bool lying = state == 1 || state == 2;
            Vector3 delta = tolob.position - previous;
            delta.y = 0f;

            if (tolob.TryGetComponent(out TolobAnimator animator))
            {
                // The threshold is about 0.63 mm of movement per step; below it the figure counts
                // as standing still.
                animator.Show(delta.sqrMagnitude > 4e-7f, sitting, talking, lying, deltaTime, state,
                    deltaTime > 0f ? delta.magnitude / deltaTime : 0f);
            }

            // два тела: стоя (Art) и сидя (ArtSit)
            Transform body = tolob.Find(BodyName);
            if (body != null)
            {
                Transform standModel = body.Find(StandModelName);
                Transform sittingModel = body.Find(SitModelName);
                if (standModel != null && sittingModel != null)
                {
                    // Unity's null check on a missing component makes the failed TryGetComponent
                    // output compare as null.
                    if (animator != null)
                    {
                        // с аниматором позу ставит он: видно только тело стоя
                        sittingModel.gameObject.SetActive(false);
                        standModel.gameObject.SetActive(true);
                        standModel.localRotation = Quaternion.identity;
                        standModel.localPosition = Vector3.zero;
                    }
                    else
                    {
                        // When lying, the seated body is hidden and the standing one is tipped
                        // over instead.
                        sittingModel.gameObject.SetActive(!lying && sitting);
                        standModel.gameObject.SetActive(lying || !sitting);
                        float rate = 1f - Mathf.Exp(-10f * deltaTime);
                        standModel.localRotation = Quaternion.Slerp(standModel.localRotation,
                            lying ? Lying : Quaternion.identity, rate);
                        standModel.localPosition = Vector3.Lerp(standModel.localPosition,
                            lying ? new Vector3(0f, LyingLift, 0f) : Vector3.zero, rate);
                    }
                }
                else
                {
                    // без обоих тел — запасная посадка по высоте
                    float height = sitting ? 0.6f : 1f;
                    // The vertical scale moves at most three units per second.
                    body.localScale = new Vector3(1f, Mathf.MoveTowards(body.localScale.y, height,
                        3f * deltaTime), 1f);
                }
            }

            Transform bubble = tolob.Find(BubbleName);
            if (bubble == null) return;

            // The bubble is shown only while the figure talks.
            bubble.gameObject.SetActive(talking);
            Camera listener = Camera.main;
            if (talking && listener != null)
            {
                /* Облачко разворачиваем лицом вдоль взгляда камеры. */
                bubble.rotation = Quaternion.LookRotation(bubble.position - listener.transform.position);
            }
        }
    }
}
