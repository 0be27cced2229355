using UnityEngine;

namespace MineRex.Player
{
    /// <summary>
    /// Пересылка толчков телам, которыми управляет другой участник.
    /// </summary>
    public interface IPushRouter
    {
        /// <summary>Тело можно толкнуть через его владельца.</summary>
        bool IsRemotelyPushable(Collider target);

        /// <summary>Отдать пинок владельцу тела. False, если адресат неизвестен.</summary>
        bool TryRoute(Collider target, Vector3 impulse, Vector3 point);
    }
}
