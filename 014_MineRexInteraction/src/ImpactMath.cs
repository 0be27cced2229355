using UnityEngine;

namespace MineRex.Interaction
{
    /// <summary>
    /// Чистая математика удара, чтобы её тестировать без физики.
    /// </summary>
    public static class ImpactMath
    {
        /// <summary>
        /// Импульс, который получает цель: полный импульс предмета (скорость × масса), направленный вдоль toTarget —
        /// от центра масс предмета к точке контакта. Нулевой, если предмет не движется в сторону цели
        /// или масса не положительна.
        /// </summary>
        public static Vector3 ImpactImpulse(Vector3 velocityBeforeHit, float mass, Vector3 toTarget)
        {
            var direction = toTarget.normalized;

            // Uses the full speed, not just its share along the direction. 3 m/s at 2 kg toward
            // the target gives 6 N·s along toTarget.
            if (mass <= 0f || direction == Vector3.zero || Vector3.Dot(velocityBeforeHit, direction) <= 0f)
                return Vector3.zero;

            return direction * (velocityBeforeHit.magnitude * mass);
        }
    }
}
