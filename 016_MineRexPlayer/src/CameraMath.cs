using UnityEngine;
namespace MineRex.Player
{
    /// <summary>
    /// Pure look and camera-collision math with no scene state, so it can be tested without a
    /// scene.
    /// </summary>
    public static class CameraMath
    {
        /// <summary>Сырой ввод в градусы: мышь — пиксели к чувствительности, геймпад — к скорости.</summary>
        public static Vector2 LookDegrees(Vector2 look, bool fromPointer, float mouseSensitivity, float gamepadSensitivity, float deltaTime, bool invertY)
        {
            // Mouse deltas are already per frame, so only the gamepad rate is scaled by deltaTime.
            var degrees = fromPointer ? look * mouseSensitivity : look * (gamepadSensitivity * deltaTime);
            if (invertY)
            {
                degrees.y = -degrees.y;
            }
            return degrees;
        }
        public static void ApplyLook(ref float yaw, ref float pitch, Vector2 degrees, float minPitch, float maxPitch)
        {
            // Repeat keeps yaw in [0, 360), e.g. 350 + 20 gives 10.
            yaw = Mathf.Repeat(yaw + degrees.x, 360f);
            // Positive look y lowers pitch, so pushing up looks up; the clamp keeps it within
            // minPitch..maxPitch.
            pitch = Mathf.Clamp(pitch - degrees.y, minPitch, maxPitch);
        }
        /// <summary>Высота глаз от центра стоячей капсулы: текущая высота минус отступ от макушки.</summary>
        public static float EyeHeight(float standingHeight, float currentHeight, float eyeBelowTop)
        {
            // Measured from the standing capsule centre, e.g. standing 2, crouched 1.2, eye 0.1
            // below top: -1 + 1.2 - 0.1 = 0.1.
            return -standingHeight * 0.5f + currentHeight - eyeBelowTop;
        }
        /// <summary>Сколько отъехать камере; hit/hitDistance — луч, desired — полная дистанция.</summary>
        public static float ObstructedDistance(float desired, bool hit, float hitDistance, float skin)
        {
            if (!hit)
            {
                return desired;
            }
            // Skin keeps the camera off the surface; a hit closer than skin gives 0, and the
            // result never exceeds desired.
            return Mathf.Clamp(hitDistance - skin, 0f, desired);
        }
        /// <summary>Камера не уходит ниже заданного зазора над землёй.</summary>
        public static float KeepAboveGround(float cameraY, float groundY, float clearance)
        {
            return Mathf.Max(cameraY, groundY + clearance);
        }
    }
}
