/*
 * An interactable that fires an inspector-wired UnityEvent, counts presses, blocks repeats for a
 * cooldown and plays a down-and-up animation of a movable part. Interact sets the next ready time
 * that CanInteract checks, invokes the event and restarts the press coroutine. The coroutine moves
 * the part from the rest position captured in Awake down by the press depth and back.
 */
using UnityEngine;
using UnityEngine.Events;

namespace MineRex.Interaction
{
    /// <summary>
    /// Кнопка: по нажатию вызывает событие <see cref="Pressed"/> и анимирует подвижную часть.
    /// Слушатели события подключаются в инспекторе.
    /// </summary>
    public sealed class PushButton : MonoBehaviour, IInteractable
    {
        /// <summary>Текст подсказки: «E — {Prompt}».</summary>
        [Tooltip("Текст подсказки: «E — {Prompt}»")]
        [SerializeField] private string _prompt = "нажать";

        /// <summary>Текст подсказки: «E — {Prompt}».</summary>
        public string Prompt => _prompt;

        /// <summary>Сколько раз на кнопку нажимали с запуска.</summary>
        public int PressCount { get; private set; }

        /// <summary>Событие нажатия.</summary>
        public UnityEvent Pressed => _pressed;

        [SerializeField] private UnityEvent _pressed = new UnityEvent();

        /// <summary>Подвижная часть кнопки</summary>
        [Tooltip("Подвижная часть кнопки")]
        [SerializeField] private Transform _cap;

        /// <summary>
        /// Downward local travel of the cap, and the total time of the down-and-up motion. The
        /// minimum duration keeps the half-duration divisor above zero.
        /// </summary>
        [SerializeField] [Min(0f)] private float _pressDepth = 0.04f;
        [SerializeField] [Min(0.01f)] private float _pressDuration = 0.15f;

        /// <summary>Пауза между нажатиями, с</summary>
        [Tooltip("Пауза между нажатиями, с")]
        [SerializeField] [Min(0f)] private float _cooldown = 0.3f;

        /// <summary>
        /// The cap's local position captured in Awake; every press animation starts and ends here.
        /// </summary>
        private Vector3 _capRestPosition;
        private float _readyTime;
        private Coroutine _pressRoutine;

        /// <summary>
        /// Only the cooldown gates interaction; the context is not consulted.
        /// </summary>
        public bool CanInteract(InteractionContext context) => Time.time >= _readyTime;

        public void Interact(InteractionContext context)
        {
            // Cooldown and count are updated before the listeners run, so listeners already see
            // the new PressCount.
            _readyTime = Time.time + _cooldown;
            PressCount++;
            _pressed.Invoke();

            // StartCoroutine needs an active, enabled component. Without a cap, or while inactive,
            // the event still fires but nothing moves.
            if (_cap != null && isActiveAndEnabled)
            {
                // A press during an animation stops the old coroutine, and the new one starts over
                // at zero progress.
                if (_pressRoutine != null) StopCoroutine(_pressRoutine);
                _pressRoutine = StartCoroutine(AnimatePress());
            }
        }

        private void Awake()
        {
            if (_cap != null) _capRestPosition = _cap.localPosition;
        }

        private System.Collections.IEnumerator AnimatePress()
        {
            var pressed = _capRestPosition + Vector3.down * _pressDepth;
            float half = _pressDuration * 0.5f;
            for (float t = 0f; t < _pressDuration; t += Time.deltaTime)
            {
                // Triangle curve: k rises from 0 to 1 over the first half and falls back over the
                // second. Example with 0.15 s: half is 0.075, so t 0.03 gives k 0.4 and t 0.1
                // gives about 0.67.
                float k = t < half ? t / half : 1f - (t - half) / half;
                _cap.localPosition = Vector3.Lerp(_capRestPosition, pressed, k);
                yield return null;
            }
            // Snaps to rest at the end, because the last step usually stops short of k 0. Clearing
            // the handle leaves a later press nothing to stop.
            _cap.localPosition = _capRestPosition;
            _pressRoutine = null;
        }
    }
}
