using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Кто взаимодействует с объектом и в какую точку объекта он смотрит.
    /// </summary>
    public readonly struct InteractionContext
    {
        public InteractionContext(GameObject interactor, Vector3 hitPoint)
        {
            this.Interactor = interactor;
            this.HitPoint = hitPoint;
        }

        public GameObject Interactor { get; }
        /// <summary>
        /// The point on the object being looked at. Grabs use it as the hold point.
        /// </summary>
        public Vector3 HitPoint { get; }
    }
}
