/*
 * Describes each crowd member's character. TolobRolesTable holds inspector-editable Entry rows,
 * one per role, each with a relative Weight and trait values. Entry.ToTraits turns a row into the
 * immutable TolobTraits struct that behaviour code such as TolobScheduleRules.RoleBias reads. The
 * default rows' weights add up to 1.0 (0.25 + 0.25 + 0.2 + 0.3), but inspector edits do not have
 * to keep that sum.
 */
using System;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>Роль толоба в толпе.</summary>
    public enum TolobRole : byte
    {
        Classic = 0,
        Wrestler = 1,
        Drunkard = 2,
        Kid = 3,
    }

    /// <summary>Характер толоба: роль и черты, по которым он себя ведёт.</summary>
    public readonly struct TolobTraits
    {
        public TolobTraits(TolobRole role, float hotness, float cowardice, float chatty, float spitWeight)
        {
            // Nothing is clamped here, so the 0..1 ranges in the property docs hold only if
            // callers pass such values; the Range attributes on Entry limit inspector input only.
            Role = role; Hotness = hotness; Cowardice = cowardice; Chatty = chatty; SpitWeight = spitWeight;
        }

        public TolobRole Role { get; }

        /// <summary>Насколько вспыльчив (0..1).</summary>
        public float Hotness { get; }

        /// <summary>Насколько труслив (0..1).</summary>
        public float Cowardice { get; }

        /// <summary>Как много болтает (0..1).</summary>
        public float Chatty { get; }

        /// <summary>Как часто плюётся (больше — чаще).</summary>
        public float SpitWeight { get; }

        /// <summary>
        /// Default builds a new neutral Classic profile on each access, with every trait at 0.5 and
        /// spit weight 1.
        /// </summary>
        public static TolobTraits Default =>
            new TolobTraits(TolobRole.Classic, 0.5f, 0.5f, 0.5f, 1f);
    }

    /// <summary>
    /// Состав толпы. Правки идут в инспекторе, код не пересобирают.
    /// </summary>
    [Serializable]
    public sealed class TolobRolesTable
    {
        [Serializable]
        public sealed class Entry
        {
            /// <summary>
            /// The table does not require roles to be unique; two rows may share one role.
            /// </summary>
            public TolobRole Role;

            /// <summary>Доля толпы этой роли (сравнительная).</summary>
            [Min(0f)] public float Weight = 1f;

            [Range(0f, 1f)] public float Hotness = 0.5f;
            [Range(0f, 1f)] public float Cowardice = 0.5f;
            [Range(0f, 1f)] public float Chatty = 0.5f;
            /// <summary>
            /// SpitWeight has only a lower bound, so values above 1 are valid; the default Drunkard
            /// row uses 1.8.
            /// </summary>
            [Min(0f)] public float SpitWeight = 1f;

            public Entry(TolobRole role, float weight, float hotness, float cowardice, float chatty,
                float spitWeight)
            {
                Role = role; Weight = weight; Hotness = hotness; Cowardice = cowardice;
                Chatty = chatty; SpitWeight = spitWeight;
            }

            public TolobTraits ToTraits() =>
                new TolobTraits(Role, Hotness, Cowardice, Chatty, SpitWeight);
        }

        /// <summary>Роли, из которых набирается толпа.</summary>
        [SerializeField] private Entry[] _entries =
        {
            new Entry(TolobRole.Wrestler, weight: 0.25f, hotness: 0.85f, cowardice: 0.15f, chatty: 0.5f, spitWeight: 0.6f),
            new Entry(TolobRole.Drunkard, weight: 0.25f, hotness: 0.5f, cowardice: 0.5f, chatty: 0.85f, spitWeight: 1.8f),
            new Entry(TolobRole.Kid, weight: 0.2f, hotness: 0.5f, cowardice: 0.8f, chatty: 0.5f, spitWeight: 1f),
            new Entry(TolobRole.Classic, weight: 0.3f, hotness: 0.5f, cowardice: 0.5f, chatty: 0.5f, spitWeight: 1f),
        };

        /// <summary>
        /// Returns the backing array itself, so changing an element through it changes the table.
        /// </summary>
        public Entry[] Entries => _entries;
    }
}
