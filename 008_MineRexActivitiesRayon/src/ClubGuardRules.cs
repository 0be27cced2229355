using MineRex.Core;
using UnityEngine;

namespace MineRex.Activities.Rayon {
    /// <summary>Поведение охранника у входа в клуб: куда смотреть и какие реплики выбирать без Unity.</summary>
    public static class ClubGuardRules {
        /// <summary>Сколько реплик по кругу (по одной за нажатие, потом сначала).</summary>
        public const int ReplyCount = 3;

        /// <summary>
        /// Куда охраннику смотреть: на игрока, если он ближе <paramref name="range"/> (но не вплотную,
        /// ближе 0.5 м); сильнее чем на <paramref name="maxTurn"/> от поста не поворачивается;
        /// без игрока рядом смотрит со своего поста.
        /// </summary>
        public static float TargetYaw(Vector3 guard, float idleYaw, Vector3 viewer,
            bool hasViewer, float range, float maxTurn) {
            if (!hasViewer) return idleYaw;
            var to = viewer - guard;
            to.y = 0f;
            // Both limits fall back to the idle yaw; under 0.5 m the direction flips wildly, so
            // the guard ignores a viewer standing on him.
            if (to.magnitude > range || to.magnitude < 0.5f) return idleYaw;
            float toward = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            // DeltaAngle wraps to -180..180, so idleYaw 350 and target 10 give +20, not -340.
            float delta = Mathf.DeltaAngle(idleYaw, toward);
            // The result may fall outside 0..360 (for example 350 + 20 = 370); callers must treat
            // it as an angle, not a range.
            return idleYaw + Mathf.Clamp(delta, -maxTurn, maxTurn);
        }

        /// <summary>Ключ реплики по счётчику нажатий; перебор по кругу с нуля.</summary>
        public static string ReplyKey(int count)
            => "club.guard." + (Mathf.Abs(count) % ReplyCount + 1);

        /// <summary>Сколько слогов бормотания у охранника по длине фразы.</summary>
        public static int SyllablesFor(string text)
            => TolobVoiceRules.SyllablesFor(text?.Length ?? 0);
    }
}
