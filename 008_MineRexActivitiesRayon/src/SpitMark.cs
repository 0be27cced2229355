/*
 * Spawns spit marks that wait out a delay, fly a short arc, lie flat on the ground under a target
 * spot, and fade before they are destroyed. A static list holds live marks oldest first and caps
 * them at MaxMarks by evicting from the front. All marks share one lazily built sprite. OnDestroy
 * takes each mark out of the list, so marks that expire on their own free their slots.
 */
using System.Collections.Generic;
using UnityEngine;

namespace MineRex.Activities.Rayon
{
    /// <summary>
    /// Плевок: летит дугой и ложится светлым пятном на землю, потом гаснет.
    /// Больше <see cref="MaxMarks"/> пятен не держится — старые убираются.
    /// </summary>
    public sealed class SpitMark : MonoBehaviour
    {
        public const int MaxMarks = 24;
        private const float FlightSeconds = 0.28f;
        private const float LifeSeconds = 30f;
        private const float FadeSeconds = 6f;
        /// <summary>
        /// Sets the landed sprite just above the hit surface.
        /// </summary>
        private const float GroundLift = 0.012f;

        private static readonly List<SpitMark> Marks = new List<SpitMark>();
        private static Sprite _sprite;

        public static int Count => Marks.Count;

        /// <summary>
        /// Плевок вылетает из <paramref name="from"/> через <paramref name="delay"/> секунд
        /// и ложится на землю под <paramref name="spot"/>.
        /// </summary>
        public static SpitMark Spawn(Vector3 from, Vector3 spot, float delay)
        {
            // Eviction runs before the add, so at most MaxMarks marks remain; removing first means
            // the later OnDestroy call finds nothing to remove.
            while (Marks.Count >= MaxMarks)
            {
                var oldest = Marks[0];
                Marks.RemoveAt(0);
                // The null check skips entries whose object is already gone.
                if (oldest != null) Destroy(oldest.gameObject);
            }
            var mark = new GameObject("SpitMark").AddComponent<SpitMark>();
            mark._from = from;
            mark._to = FindGround(spot);
            mark._delay = delay;
            mark._size = Random.Range(0.12f, 0.2f);
            Marks.Add(mark);
            return mark;
        }

        private static Vector3 FindGround(Vector3 spot)
        {
            // The ray starts 2 m above the spot and runs 5 m, so it finds surfaces from 2 m above
            // to 3 m below it, on all layers, ignoring triggers. On a miss the spot is used as is.
            if (Physics.Raycast(
                spot + Vector3.up * 2f, Vector3.down, out var hit, 5f, ~0, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * GroundLift;
            return spot;
        }

        private static Sprite Blob()
        {
            if (_sprite != null) return _sprite;
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };
            for (var y = 0; y < 32; y++)
                for (var x = 0; x < 32; x++)
                {
                    // Distance from the texture center in units of a 16-pixel radius.
                    var d = Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 16f;
                    // Alpha stays 1 out to d = 2/3, then falls to 0 at the edge; for example, d =
                    // 0.8 gives 0.6, and the corners clamp to 0.
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01((1f - d) * 3f)));
                }
            texture.Apply();
            // At 32 pixels per unit the sprite is one unit wide, so localScale sets its world
            // size.
            _sprite = Sprite.Create(texture, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 32f);
            return _sprite;
        }

        private void Awake()
        {
            _renderer = gameObject.AddComponent<SpriteRenderer>();
            _renderer.sprite = Blob();
            // Alpha 0 hides the mark while it waits out its delay.
            _renderer.color = new Color(0.94f, 0.97f, 0.92f, 0f);
        }

        private void OnDestroy() => Marks.Remove(this);

        private void Update()
        {
            _age += Time.deltaTime;
            var flight = _age - _delay;
            if (flight < 0f) return;
            if (flight < FlightSeconds)
            {
                var t = flight / FlightSeconds;
                // Raises the mark by up to 0.12 m at mid-flight.
                var arc = Mathf.Sin(t * Mathf.PI) * 0.12f;
                transform.position = Vector3.Lerp(_from, _to, t) + Vector3.up * arc;
                transform.localScale = Vector3.one * 0.04f;
                transform.rotation = Quaternion.identity;
                _renderer.color = new Color(0.94f, 0.97f, 0.92f, 0.9f);
                return;
            }
            // Runs once: a 90° tilt lays the sprite flat, with a random yaw and a 1.3× stretch.
            if (!_landed)
            {
                _landed = true;
                transform.position = _to;
                transform.rotation = Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);
                transform.localScale = new Vector3(_size * 1.3f, _size, 1f);
            }
            // Seconds left after landing. At left = 3 the alpha is 0.8 × 0.5 = 0.4.
            var left = LifeSeconds - (_age - _delay - FlightSeconds);
            if (left <= 0f)
            {
                Destroy(gameObject);
                return;
            }
            _renderer.color = new Color(0.94f, 0.97f, 0.92f, 0.8f * Mathf.Clamp01(left / FadeSeconds));
        }

        private SpriteRenderer _renderer;
        private Vector3 _from;
        private Vector3 _to;
        private float _delay;
        private float _age;
        private float _size;
        private bool _landed;
    }
}
