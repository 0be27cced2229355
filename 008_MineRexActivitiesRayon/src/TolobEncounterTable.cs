using System;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Встречи с игроком: всё, что толпа может спросить, и чем разговор кончится.
    /// </summary>
    [Serializable]
    public sealed class TolobEncounterTable
    {
        /// <summary>Поводы встречи — вес, шанс ответов и кто чаще затевает.</summary>
        [SerializeField] private Entry[] _entries = new[]
        {
            new Entry(TolobEncounter.Smoke, 1.0f, 0.6f, 0.5f, TolobRole.Classic, 1f),
            new Entry(TolobEncounter.Money, 0.5f, 0.45f, 0.6f, TolobRole.Drunkard, 2f),
            new Entry(TolobEncounter.Ride, 0.35f, 0.5f, 0.3f, TolobRole.Classic, 1f),
            new Entry(TolobEncounter.Drink, 0.5f, 0.55f, 0.5f, TolobRole.Drunkard, 2.5f),
            new Entry(TolobEncounter.Wrestle, 0.4f, 0.5f, 0.45f, TolobRole.Wrestler, 3f),
            new Entry(TolobEncounter.Dispute, 0.3f, 0.5f, 0.4f, TolobRole.Classic, 1f),
        };

        public Entry[] Entries => _entries;

        [Serializable]
        public sealed class Entry
        {
            /// <summary>
            /// Argument order differs from field order: agree chance comes before the refuse-shove
            /// chance.
            /// </summary>
            public Entry(TolobEncounter kind, float weight, float agreeChance, float refuseShoveChance, TolobRole preferredRole, float roleBias)
            {
                Kind = kind;
                Weight = weight;
                AgreeChance = agreeChance;
                RefuseShoveChance = refuseShoveChance;
                PreferredRole = preferredRole;
                RoleBias = roleBias;
            }

            public TolobEncounter Kind;

            /// <summary>Роль, которая чаще затевает такой повод, и во сколько раз чаще</summary>
            [Tooltip("Роль, которая чаще затевает такой повод, и во сколько раз чаще")]
            public TolobRole PreferredRole;

            [Min(0f)]
            public float Weight = 1f;

            /// <summary>Шанс, что согласие («2») прокатит — иначе толчок</summary>
            [Tooltip("Шанс, что согласие («2») прокатит — иначе толчок")]
            [Range(0f, 1f)]
            public float AgreeChance = 0.5f;

            /// <summary>Шанс толчка, если отказаться («1») — иначе отстанут</summary>
            [Tooltip("Шанс толчка, если отказаться («1») — иначе отстанут")]
            [Range(0f, 1f)]
            public float RefuseShoveChance = 0.5f;

            /// <summary>
            /// Multiplier on Weight when the asker has PreferredRole; 1 means no preference.
            /// </summary>
            [Min(1f)]
            public float RoleBias = 1f;
        }
    }
}
