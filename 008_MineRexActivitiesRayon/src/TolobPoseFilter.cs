/*
 * Call Update once per frame with the raw speed and flags. The first call copies the inputs with
 * no smoothing. Later calls ease speed with a frame-rate independent exponential factor and pass
 * each flag through Debounce.
 */
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Сглаживает резкие смены анимации толоба: скорость сглаживается, движение с гистерезисом,
    /// флаги приседа и падения меняются, только продержавшись <see cref="FlagHold"/> секунд.
    /// </summary>
    public sealed class TolobPoseFilter
    {
        public const float MoveEnter = 0.45f;
        public const float MoveExit = 0.2f;
        public const float SpeedSmooth = 10f;
        public const float FlagHold = 0.18f;

        public bool Moving { get; private set; }
        public bool Squat { get; private set; }
        public bool Down { get; private set; }

        private float _smoothed;
        private bool _started;
        private bool _wantSquat;
        private bool _wantDown;
        private float _squatFor;
        private float _downFor;

        public void Update(float speed, bool squat, bool down, float deltaTime)
        {
            if (!_started)
            {
                _started = true;
                _smoothed = speed;
                Moving = speed > MoveEnter;
                Squat = squat;
                Down = down;
                _wantSquat = squat;
                _wantDown = down;
                return;
            }
            // The factor 1 - exp(-10·dt) closes about 63% of the gap in a 0.1 s frame, whatever
            // the frame rate.
            _smoothed = Mathf.Lerp(_smoothed, speed, 1f - Mathf.Exp(-SpeedSmooth * deltaTime));
            // Moving starts above 0.45 and stops only below 0.2; between those it keeps its last
            // value.
            Moving = Moving ? _smoothed > MoveExit : _smoothed > MoveEnter;
            Down = Debounce(down, Down, ref _wantDown, ref _downFor, deltaTime, true);
            // Squat may change only while standing still or when the raw squat is off, so while
            // moving a squat can end but cannot begin.
            Squat = Debounce(squat, Squat, ref _wantSquat, ref _squatFor, deltaTime, !Moving || !squat);
        }

        private static bool Debounce(bool raw, bool current, ref bool wanted, ref float held, float deltaTime, bool canChange)
        {
            // A raw value that matches the shown one, or a new target, restarts the hold timer; a
            // change takes effect after FlagHold (0.18 s) of the same raw value.
            if (raw == current)
            {
                wanted = raw;
                held = 0f;
                return current;
            }
            if (raw != wanted)
            {
                wanted = raw;
                held = 0f;
            }
            held += deltaTime;
            // While canChange is false, held keeps growing, so the change lands on the first frame
            // it becomes true.
            return held >= FlagHold && canChange ? raw : current;
        }
    }
}
