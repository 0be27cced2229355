/*
 * Contract for a target that reports whether it is hittable and receives an NpcHit.
 */
namespace MineRex.Interaction
{
    public interface INpcTarget
    {
        bool IsHittable { get; }
        void ServerTakeHit(NpcHit hit);
    }
}
