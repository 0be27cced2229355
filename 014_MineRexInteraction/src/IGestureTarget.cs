/*
 * Integer gesture codes zero to two, with Count giving how many there are, plus an interface that
 * plays a gesture toward a point and reports its hand and gesturing state.
 */
using UnityEngine;

namespace MineRex.Interaction
{
    public static class GestureKinds
    {
        public const int ShakeHead = 0;
        public const int Point = 1;
        public const int Throw = 2;
        public const int Count = 3;
        public const float ThrowReleaseSeconds = 0.45f;
    }

    public interface IGestureTarget
    {
        bool IsGesturing { get; }
        void PlayGesture(int kind, Vector3 target);
        Vector3 HandPosition { get; }
    }
}
