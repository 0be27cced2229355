/*
 * Holds the crowd schedule tuned in the inspector: the hours at which each day part starts, replan
 * timing, the stagger on part changes, role bias multipliers, and a list of Slot rows. Each slot
 * ties a day part and a place to a squat flag, a relative weight and a pool of activity numbers.
 * TolobScheduleRules reads this table. PartOf uses the three start hours to classify an hour.
 * PickSlot drops slots from other day parts and from unavailable places, then multiplies each
 * remaining Weight by WrestlerClubBias or DrunkardPubBias through RoleBias. PickActivity then
 * draws one number from the chosen slot's Activities.
 */
using System;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Расписание толпы. Правки идут в инспекторе, код не пересобирают.
    /// </summary>
    [Serializable]
    public sealed class TolobScheduleTable
    {
        [Serializable]
        public sealed class Slot
        {
            /// <summary>
            /// PickSlot excludes a slot whose Part differs from the current part. Place is cast to
            /// an int and used as an index into the availability array, so a place outside that
            /// array is excluded too.
            /// </summary>
            public TolobDayPart Part;
            public TolobPlaceKind Place;

            /// <summary>Сидят на корточках (иначе стоят; на лавке — стоят до посадки).</summary>
            [Tooltip("Сидят на корточках (иначе стоят; на лавке — стоят до посадки)")]
            public bool Squat;

            /// <summary>Доля внутри своей части суток (0 — никогда не выбирают).</summary>
            [Min(0f)] public float Weight = 1f;

            /// <summary>Номера занятий из <see cref="TolobAnimIds"/>; 0 — ничего особенного, толоб сам развлекается.</summary>
            [Tooltip("Номера занятий из TolobAnimIds; 0 — ничего особенного, толоб сам развлекается")]
            public int[] Activities = new int[1];

            /// <summary>
            /// The activities array passed in replaces the one-element default. A null or empty
            /// array makes PickActivity return 0, and the default {0} also yields 0.
            /// </summary>
            public Slot(TolobDayPart part, TolobPlaceKind place, float weight, bool squat, params int[] activities)
            {
                Part = part; Place = place; Weight = weight; Squat = squat; Activities = activities;
            }
        }

        /// <summary>Час, с которого начинается день / вечер / ночь (ночь тянется до начала дня).</summary>
        [Tooltip("Час, с которого начинается день / вечер / ночь (ночь тянется до начала дня)")]
        [SerializeField, Range(0f, 24f)] private float _dayStartHour = 7f;
        /// <summary>
        /// The start hours are not checked against each other. With the defaults 7/17/22, PartOf
        /// gives Night for 22..24 and 0..7, Evening for 17..22 and Day otherwise. If two starts are
        /// equal, the range between them is empty.
        /// </summary>
        [SerializeField, Range(0f, 24f)] private float _eveningStartHour = 17f;
        [SerializeField, Range(0f, 24f)] private float _nightStartHour = 22f;

        [Tooltip("Через сколько секунд толоб заново выбирает место внутри одной части суток")]
        [SerializeField, Min(10f)] private float _replanMinSeconds = 90f;
        [SerializeField, Min(10f)] private float _replanMaxSeconds = 180f;

        /// <summary>Разброс начала ухода на новое место после смены части суток, с — чтобы не шли строем.</summary>
        [Tooltip("Разброс начала ухода на новое место после смены части суток, с — чтобы не шли строем")]
        [SerializeField, Min(0f)] private float _changeStaggerSeconds = 20f;

        /// <summary>Роль «борец» тянется в клуб, «алкаш» — на разливуху: во сколько раз вес слота больше.</summary>
        [Tooltip("Роль «борец» тянется в клуб, «алкаш» — на разливуху: во сколько раз вес слота больше")]
        [SerializeField, Min(1f)] private float _wrestlerClubBias = 1.6f;
        /// <summary>
        /// The inspector floor of 1 keeps the biases from shrinking a slot's weight. RoleBias
        /// applies these only to Wrestler at Club and Drunkard at Pub, and uses 1 for every other
        /// pair; for example, the Evening Pub slot's weight of 0.45 becomes 0.9 for a Drunkard.
        /// </summary>
        [SerializeField, Min(1f)] private float _drunkardPubBias = 2f;

        /// <summary>
        /// Weights compete only inside one day part because PickSlot excludes the others. The
        /// default Evening rows add up to 0.25 + 0.2 + 0.45 + 0.1 = 1.0, and the two Evening Club
        /// rows differ only in squat and activities.
        /// </summary>
        [SerializeField] private Slot[] _slots = new Slot[]
        {
            new Slot(TolobDayPart.Day, TolobPlaceKind.Obelisk, weight: 1f, squat: true,
                activities: new[] { 0, 32 }),
            new Slot(TolobDayPart.Day, TolobPlaceKind.Pub, weight: 0.15f, squat: false,
                activities: new[] { 7, 6, 8 }),
            new Slot(TolobDayPart.Evening, TolobPlaceKind.Club, weight: 0.25f, squat: true,
                activities: new[] { 32, 30 }),
            new Slot(TolobDayPart.Evening, TolobPlaceKind.Club, weight: 0.2f, squat: false,
                activities: new[] { 6, 5, 16 }),
            new Slot(TolobDayPart.Evening, TolobPlaceKind.Pub, weight: 0.45f, squat: false,
                activities: new[] { 7, 8, 15, 16 }),
            new Slot(TolobDayPart.Evening, TolobPlaceKind.Obelisk, weight: 0.1f, squat: false,
                activities: new[] { 6, 5, 2 }),
            new Slot(TolobDayPart.Night, TolobPlaceKind.Benches, weight: 0.6f, squat: false,
                activities: new[] { 41, 42, 43 }),
            new Slot(TolobDayPart.Night, TolobPlaceKind.Obelisk, weight: 0.25f, squat: true,
                activities: new[] { 31, 32, 0 }),
            new Slot(TolobDayPart.Night, TolobPlaceKind.Club, weight: 0.15f, squat: true,
                activities: new[] { 30, 32 }),
        };

        public float DayStartHour => _dayStartHour;
        public float EveningStartHour => _eveningStartHour;
        public float NightStartHour => _nightStartHour;

        public float ReplanMinSeconds => _replanMinSeconds;
        /// <summary>
        /// The maximum is never reported below the minimum: with min 120 and max 90 set in the
        /// inspector, this returns 120.
        /// </summary>
        public float ReplanMaxSeconds => Mathf.Max(_replanMaxSeconds, _replanMinSeconds);
        public float ChangeStaggerSeconds => _changeStaggerSeconds;
        public float WrestlerClubBias => _wrestlerClubBias;
        public float DrunkardPubBias => _drunkardPubBias;

        /// <summary>
        /// Returns the backing array, so edits made through it change the table's slots directly.
        /// </summary>
        public Slot[] Slots => _slots;
    }
}
