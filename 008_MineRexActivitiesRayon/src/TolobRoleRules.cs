using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Роли толобов. Набор ролей меняется в таблице, не в коде:
    /// правило берёт долю по весу и детерминированно, так что один и тот же мир
    /// населён одинаково.
    /// </summary>
    public static class TolobRoleRules
    {
        // Доля золотого сечения: равномерно раскладывает дробные части по индексам
        private const float GoldenStep = 0.618034f;

        /// <summary>Роль толоба под номером index из набора весов; пустой набор даёт обычного.</summary>
        public static TolobTraits Assign(int index, TolobRolesTable.Entry[] entries)
        {
            // Weights are clamped at zero; all zero gives the first entry.
            if (entries == null || entries.Length == 0)
                return TolobTraits.Default;
            var total = 0f;
            foreach (var entry in entries)
                total += Mathf.Max(0f, entry.Weight);
            if (total <= 0f)
                return entries[0].ToTraits();
            // Fixed offset plus golden step gives each index the same slot every run, spread
            // evenly; e.g. index 1 gives 0.755 of total.
            var point = (0.137f + index * GoldenStep) % 1f * total;
            foreach (var entry in entries)
            {
                point -= Mathf.Max(0f, entry.Weight);
                if (point < 0f)
                    return entry.ToTraits();
            }
            // Catches rounding that leaves point at zero after the last entry.
            return entries[entries.Length - 1].ToTraits();
        }

        /// <summary>
        /// Горячий огрызается чаще, робкий реже; шанс не доходит ни до нуля, ни до единицы.
        /// </summary>
        public static float FightBackChance(float baseChance, TolobTraits traits) =>
            Mathf.Clamp(baseChance + (traits.Hotness - traits.Cowardice) * 0.5f, 0.05f, 0.95f);

        /// <summary>Вес кандидата в буяны: робкий держится подальше от драки.</summary>
        public static float AggressorWeight(TolobTraits traits) => Mathf.Max(0.05f, traits.Hotness);

        /// <summary>Вес жертвы: робкого берут чаще, отважный огрызается.</summary>
        public static float VictimWeight(TolobTraits traits) => 0.4f + traits.Cowardice;

        /// <summary>Шанс вставить слово: болтливый говорит чаще.</summary>
        public static float TalkChance(float baseChance, TolobTraits traits) =>
            Mathf.Clamp(baseChance + (traits.Chatty - 0.5f) * 0.4f, 0.1f, 0.95f);

        /// <summary>Главный разговорчик: слово отдают тому, кто больше всех говорит.</summary>
        public static int MainTalker(TolobTraits[] traits)
        {
            // Ties keep the earlier index; an empty array returns -1.
            var best = -1;
            for (var index = 0; index < traits.Length; index++)
            {
                if (best < 0 || traits[index].Chatty > traits[best].Chatty + 0.0001f)
                    best = index;
            }
            return best;
        }

        /// <summary>
        /// Свободный толоб по весу его черты: roll 0..1, busy — кто в пару не годится.
        /// Если веса задать нулём, выбор равномерный.
        /// </summary>
        public static int PickWeighted(bool[] busy, float[] weights, float roll)
        {
            var total = 0f;
            var free = 0;
            for (var index = 0; index < busy.Length; index++)
            {
                if (busy[index])
                    continue;
                free++;
                total += Mathf.Max(0f, weights[index]);
            }
            if (free == 0)
                return -1;
            // All free weights zero falls back to the uniform pick.
            if (total <= 0f)
                return TolobMischiefRules.PickFree(busy, roll);
            var point = Mathf.Clamp01(roll) * total;
            var last = -1;
            for (var index = 0; index < busy.Length; index++)
            {
                if (busy[index] || weights[index] <= 0f)
                    continue;
                last = index;
                point -= weights[index];
                if (point < 0f)
                    return index;
            }
            // Roll 1.0 consumes the full total without going negative, so the last weighted
            // candidate is returned.
            return last;
        }
    }
}
