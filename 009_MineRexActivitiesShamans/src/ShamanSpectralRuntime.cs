/*
 * Declares the enums and small data records the shaman activity shares, plus ShamanSpiritMotion,
 * which layers a gentle idle sway over a spirit model's spine, head and forearm bones.
 */
using System;
using System.Linq;
using UnityEngine;

namespace MineRex.Activities.Shamans
{
    public enum FolkloreSpirit : byte
    {
        Shulbus,
        Buk,
        Aza,
        Albys,
    }

    public enum ShamanEvidence
    {
        Cold,
        Footprints,
        Chime,
        Reflection,
        Smoke,
        Mess,
    }

    public enum RiteResult
    {
        Correct,
        Wrong,
        Completed,
        WrongRite,
    }

    public enum HorrorThreat : byte
    {
        Watching,
        Warning,
        Hunting,
        Recovering,
    }

    public enum HorrorUse : byte
    {
        None,
        Trace,
        Reflection,
        Incense,
        Beat,
        Sealed,
        Repelled,
        Noise,
        Wasted,
        Empty,
        OffBeat,
    }

    public enum ShamanGhostKind : byte
    {
        Warden,
        Ashen,
        Frost,
        Whisper,
    }

    public struct ShamanEvidenceMark
    {
        public byte Evidence;
        public byte Anchor;
    }

    public struct ShamanPocketEntry
    {
        public int ClientId;
        public byte Slot;
        public byte Prop;
    }

    public struct ShamanSanityEntry
    {
        public int ClientId;
        public byte Value;
    }

    public sealed class ShamanSpiritMotion : MonoBehaviour
    {
        private Transform[] _bones;
        private Quaternion[] _rest;

        /// <summary>
        /// Bones are collected in hierarchy order, inactive ones included, and their rotations at
        /// Awake are stored index for index as the rest pose.
        /// </summary>
        private void Awake()
        {
            var names = new[] { "DEF-spine.003", "DEF-head", "DEF-forearm.L", "DEF-forearm.R" };
            _bones = GetComponentsInChildren<Transform>(true)
                .Where(t => names.Contains(t.name)).ToArray();
            _rest = _bones.Select(t => t.localRotation).ToArray();
        }

        private void LateUpdate()
        {
            for (var index = 0; index < _bones.Length; index++)
            {
                // Each frame starts again from the stored rest pose rather than the current
                // rotation, so the sway never builds up. Offsets stay within ±3°, ±4° and ±3°, and
                // each bone's speed and phase shift with its index.
                _bones[index].localRotation = _rest[index] * Quaternion.Euler(
                    Mathf.Sin(Time.time * (1.2f + index * 0.3f)) * 3f,
                    Mathf.Sin(Time.time * 0.7f + index) * 4f,
                    Mathf.Sin(Time.time * 1.8f + index) * 3f);
            }
        }
    }
}
