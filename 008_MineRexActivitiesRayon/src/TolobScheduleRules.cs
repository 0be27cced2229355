using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>Место, куда тянется толоб.</summary>
    public enum TolobPlaceKind
    {
        Obelisk,
        Club,
        Pub,
        Benches,
        /// <summary>Свой лагерь — исходное место толоба, без метки.</summary>
        Camp,
    }

    /// <summary>
    /// Часть суток, в которой толоб тянется в своё место. Ночью — обелиск, скамейки и клуб,
    /// вечером — клуб, пивная и обелиск, днём — обелиск и пивная.
    /// </summary>
    public enum TolobDayPart
    {
        Day,
        Evening,
        Night,
    }

    /// <summary>
    /// Правила расписания внутри своей части суток: какое занятие выбрать и где встать, чтобы не в кучу.
    /// </summary>
    public static class TolobScheduleRules
    {
        /// <summary>Золотой угол, по которому толобы расходятся вразброс, а не кругом.</summary>
        private const float GoldenAngle = 137.5f;

        /// <summary>Часть суток по часу (0..24). Границы — <see cref="TolobScheduleTable"/>: там же начала.</summary>
        public static TolobDayPart PartOf(float hour, float dayStart, float eveningStart, float nightStart)
        {
            // Wraps hours out of range into 0..24, so 25 reads as 1 and -1 as 23.
            hour = Mathf.Repeat(hour, 24f);
            // Night is checked first, then evening; anything else falls to day, so overlapping
            // bounds resolve in that order.
            return InRange(hour, nightStart, dayStart)
                ? TolobDayPart.Night
                : InRange(hour, eveningStart, nightStart) ? TolobDayPart.Evening : TolobDayPart.Day;
        }

        /// <summary>Полуинтервал [from; to) по кругу суток: ночь переходит через полночь.</summary>
        private static bool InRange(float hour, float from, float to)
        {
            // Equal bounds give an empty part rather than the whole day.
            if (Mathf.Approximately(from, to)) return false;
            // When from is past to the range wraps midnight: with 22 and 7, hour 23 and hour 3 are
            // both inside.
            return from < to ? hour >= from && hour < to : hour >= from || hour < to;
        }

        /// <summary>
        /// Слот текущей части суток с учётом занятости: слоты чужой части суток и недоступных мест
        /// выкидываются, веса умножаются на роль.
        /// </summary>
        public static int PickSlot(TolobScheduleTable table, TolobDayPart part, TolobTraits traits,
            bool[] placeAvailable, float roll)
        {
            // Working arrays are built fresh on every call and sized to the slot list.
            var slots = table.Slots;
            bool[] excluded = new bool[slots.Length];
            float[] bias = new float[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                TolobScheduleTable.Slot slot = slots[i];
                int place = (int)slot.Place;
                // A place index beyond the availability array counts as unavailable rather than
                // throwing.
                excluded[i] = slot.Part != part || place < 0 || place >= placeAvailable.Length
                              || !placeAvailable[place];
                bias[i] = slot.Weight * RoleBias(table, traits.Role, slot.Place);
            }

            // What comes back when every slot is excluded depends on PickWeighted.
            return TolobRoleRules.PickWeighted(excluded, bias, roll);
        }

        /// <summary>Множитель веса: роли тянет в своё место сильнее, чем слот весит сам по себе.</summary>
        public static float RoleBias(TolobScheduleTable table, TolobRole role, TolobPlaceKind place) =>
            role == TolobRole.Wrestler && place == TolobPlaceKind.Club ? table.WrestlerClubBias
            : role == TolobRole.Drunkard && place == TolobPlaceKind.Pub ? table.DrunkardPubBias
            : 1f;

        /// <summary>Занятие из списка слота (0 — ничего особенного) по броску.</summary>
        public static int PickActivity(TolobScheduleTable.Slot slot, float roll)
        {
            int[] pool = slot.Activities;
            if (pool == null || pool.Length == 0) return 0;
            // The clamp keeps a roll of exactly 1 on the last entry: roll 1 over three entries
            // gives index 2, not 3.
            return pool[Mathf.Clamp((int)(roll * pool.Length), 0, pool.Length - 1)];
        }

        /// <summary>
        /// Точка вразброс вокруг центра: угол по <paramref name="index"/> и разное удаление, иначе все
        /// стоят друг другу в затылок.
        /// </summary>
        public static Vector3 SpotAround(Vector3 center, int index, float radius)
        {
            // Successive indices turn by 137.5°, so neighbours never line up on one ray.
            float angle = index * GoldenAngle * Mathf.Deg2Rad;
            // Distance runs from 35% to 100% of the radius; index 1 gives 0.35 + 0.65 × 0.618,
            // about 0.75 of the radius.
            float reach = radius * (0.35f + 0.65f * Mathf.Repeat(index * 0.618f, 1f));
            return center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * reach;
        }
    }
}
