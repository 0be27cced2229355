/*
 * Contract for objects that accept an impulse vector as an impact.
 */
using UnityEngine;

namespace MineRex.Interaction
{
    public interface IImpactReceiver
    {
        void ReceiveImpact(Vector3 impulse);
    }
}
