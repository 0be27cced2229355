using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Данные об ударе по NPC: кто ударил, откуда, ножом ли и был ли нападающий пьян.
    /// </summary>
    public readonly struct NpcHit
    {
        /// <summary>
        /// Set once here and immutable. A default value has AttackerId 0 and a null AttackerName.
        /// </summary>
        public NpcHit(int attackerId, Vector3 attackerPosition, bool knife, bool drunk, string attackerName)
        {
            AttackerId = attackerId;
            AttackerPosition = attackerPosition;
            Knife = knife;
            Drunk = drunk;
            AttackerName = attackerName;
        }

        public int AttackerId { get; }
        public Vector3 AttackerPosition { get; }
        public bool Knife { get; }
        public bool Drunk { get; }
        public string AttackerName { get; }
    }
}
