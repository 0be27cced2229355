using UnityEngine;
namespace MineRex.Player
{
    /// <summary>Позиция и поворот руки как значения инспектора.</summary>
    [System.Serializable]
    public struct ArmPose
    {
        public Vector3 Position;
        public Vector3 Euler;
        public ArmPose(Vector3 position, Vector3 euler) { Position = position; Euler = euler; }
        /// <summary>Вторая рука — положение и поворот зеркально.</summary>
        public ArmPose Mirrored() => new ArmPose(
            new Vector3(-Position.x, Position.y, Position.z), new Vector3(Euler.x, -Euler.y, -Euler.z));
    }
}
