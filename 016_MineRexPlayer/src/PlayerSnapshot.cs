/*
 * Plain mutable struct holding a character's yaw, speeds, stance flags, emote index and hips pose;
 * all fields are public and unchecked.
 */
using UnityEngine;

namespace MineRex.Player
{
    /// <summary>Снимок состояния персонажа для передачи по сети.</summary>
    public struct PlayerSnapshot
    {
        public float Yaw;
        public float Speed;
        public float VerticalSpeed;
        public bool Grounded;
        public bool Crouching;
        public bool Emoting;
        public byte EmoteIndex;
        public bool Ragdolled;
        public bool Seated;
        public Vector3 HipsPosition;
        public Quaternion HipsRotation;
    }
}
