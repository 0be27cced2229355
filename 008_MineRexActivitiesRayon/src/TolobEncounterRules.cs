/*
 * Pure decision helpers for tolob encounters. They pick an encounter kind by weight, boosting
 * entries whose preferred role matches the asker. They choose an asker among free tolobs weighted
 * by chattiness, then pair it with the nearest free tolob in range, and they build the
 * localization keys for lines, options and outcomes. All weighted choices go through
 * TolobRoleRules.PickWeighted with a skip mask and a caller-supplied roll.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Правила встреч толобов: кто затевает разговор и какой вопрос выпадет.
    /// </summary>
    public static class TolobEncounterRules
    {
        /// <summary>Номер выпавшей записи повода — с учётом смещения по роли спрашивающего.</summary>
        public static int Pick(TolobEncounterTable.Entry[] entries, TolobRole asker, float roll)
        {
            // The all-false mask excludes no entry. A matching role multiplies the weight: a
            // Drunkard asking gives Drink 0.5 × 2.5 = 1.25.
            bool[] free = new bool[entries.Length];
            float[] weights = new float[entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                weights[i] = entries[i].Weight * (entries[i].PreferredRole == asker ? entries[i].RoleBias : 1f);
            }

            return TolobRoleRules.PickWeighted(free, weights, roll);
        }

        /// <summary>Кто из свободных толобов заводит разговор — болтливые чаще.</summary>
        public static int PickAsker(TolobTraits[] traits, bool[] busy, float roll)
        {
            float[] weights = new float[traits.Length];
            for (int i = 0; i < traits.Length; i++)
            {
                // The 0.1 floor keeps a tolob with zero chattiness eligible. With chattiness 0.9
                // the weight is 1.0 against 0.1, ten times as much.
                weights[i] = 0.1f + traits[i].Chatty;
            }

            // Busy tolobs are passed as the skip mask. TryPickChatPair treats a negative result as
            // no available asker.
            return TolobRoleRules.PickWeighted(busy, weights, roll);
        }

        /// <summary>Ключ реплики повода.</summary>
        public static string LineKey(TolobEncounter kind)
        {
            // Smoke keeps the short key. Other kinds append the lowercase enum name, so Money
            // gives "rayon.tolob.money".
            return kind == TolobEncounter.Smoke ? "rayon.tolob.smoke" : "rayon.tolob." + kind.ToString().ToLowerInvariant();
        }

        /// <summary>Ключ подсказки выбора.</summary>
        public static string OptionsKey(TolobEncounter kind)
        {
            return kind == TolobEncounter.Smoke ? "tolobs.options" : "tolobs.options." + kind.ToString().ToLowerInvariant();
        }

        /// <summary>Ключ итоговой фразы.</summary>
        public static string OutcomeKey(TolobEncounter kind, SmokeOutcome outcome)
        {
            // Any outcome other than Escort or Shoved becomes "left". For example, Ride with
            // Shoved gives "tolobs.outcome.ride.shoved".
            string tail = outcome == SmokeOutcome.Escort ? "escort" : (outcome == SmokeOutcome.Shoved ? "shoved" : "left");
            return kind == TolobEncounter.Smoke ? "tolobs.outcome." + tail : "tolobs.outcome." + kind.ToString().ToLowerInvariant() + "." + tail;
        }

        /// <summary>
        /// Ближайший к спрашивающему свободный толоб в радиусе. Спрашивающий
        /// выбирается первым, с учётом болтливости.
        /// </summary>
        public static bool TryPickChatPair(Vector3[] positions, TolobTraits[] traits, bool[] busy, float range, float roll, out int first, out int second)
        {
            first = PickAsker(traits, busy, roll);
            second = -1;
            if (first < 0)
            {
                return false;
            }

            // Distance is measured on XZ only, so height differences are ignored. Because the test
            // is <=, a partner exactly at range qualifies, and on equal distances the later index
            // wins.
            float bestDistance = range;
            for (int i = 0; i < positions.Length; i++)
            {
                if (i == first || busy[i])
                {
                    continue;
                }

                float distance = new Vector2(positions[i].x - positions[first].x, positions[i].z - positions[first].z).magnitude;
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    second = i;
                }
            }

            // If the asker has no free tolob in range, this returns false with first still set,
            // and second stays -1.
            return second >= 0;
        }

        /// <summary>Кто говорит сейчас — 0 первый, 1 второй; по циклу.</summary>
        public static int Speaker(float elapsed, float turnSeconds)
        {
            // Negative elapsed time is treated as zero, and a non-positive turn length always
            // gives the first speaker. With 3 s turns, 4 s elapsed gives 1, the second speaker.
            return turnSeconds > 0f ? (int)(Mathf.Max(0f, elapsed) / turnSeconds) % 2 : 0;
        }
    }
}
