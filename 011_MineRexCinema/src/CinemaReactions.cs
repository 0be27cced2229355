/*
 * Cinema reactions. A client's request goes to the server, which drops it unless the caller is
 * seated, the kind is 0–2, the target is finite and within 12 units of the screen centre, and the
 * caller's cooldown has expired. Accepted requests are broadcast to every observer. Each observer
 * plays the gesture on the caller's avatar and, for kind 2, flies a tomato that leaves a splat
 * quad on the picture. Splats are capped in a queue and fade after a fixed life. The splat sound
 * is synthesized once and reused.
 */
using System.Collections;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using MineRex.Interaction;

namespace MineRex.Cinema
{
    /// <summary>
    /// Реакции кинозала: жесты сидящих и швырянье помидоров в экран,
    /// синхронно у всех. Бросок разрешает только сервер и только
    /// сидящему в зале — никакой флуд из пивных за тысячи километров.
    /// </summary>
    public sealed class CinemaReactions : NetworkBehaviour
    {
        private const float Cooldown = 0.8f;
        private const float MaxTargetDistance = 12f;
        private const float FlightSeconds = 0.55f;
        private const float SplatLife = 25f;
        private const float SplatFade = 3f;
        private const int MaxSplats = 40;

        [SerializeField] private SeatingArea _area;

        /// <summary>Картинка экрана (Quad): от неё считаются точка попадания и поворот кляксы.</summary>
        [Tooltip("Картинка экрана (Quad): от неё считаются точка попадания и поворот кляксы")]
        [SerializeField] private Transform _picture;
        [SerializeField] private Material _tomatoMaterial;
        [SerializeField] private Material _splatMaterial;

        /// <summary>
        /// Server-side map from client id to the earliest Time.time at which that client's next
        /// reaction is accepted.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, float> _serverNext = new();

        /// <summary>
        /// Live splats in creation order. Faded splats stay here as destroyed objects until
        /// evicted, so eviction checks for null and LiveSplats may count them.
        /// </summary>
        private readonly System.Collections.Generic.Queue<GameObject> _splats = new();
        private AudioClip _splatSound;

        public int ReactionsPlayed { get; private set; }
        public int SplatsMade { get; private set; }
        public int LiveSplats => _splats.Count;

        public void Configure(SeatingArea area, Transform picture, Material tomato, Material splat)
        {
            _area = area;
            _picture = picture;
            _tomatoMaterial = tomato;
            _splatMaterial = splat;
        }

        /// <summary>Точка на картинке, в которую смотрит игрок (null — не туда).</summary>
        public Vector3? ScreenPoint(Camera view)
        {
            if (view == null || _picture == null) return null;
            // The ray misses only when it runs parallel to the picture's plane or the plane lies
            // behind the camera. Looking beside the screen still yields a point, clamped to the
            // edge; for example, local (0.8, -0.2) becomes (0.5, -0.2).
            var normal = -_picture.forward;
            var plane = new Plane(normal, _picture.position);
            var ray = new Ray(view.transform.position, view.transform.forward);
            if (!plane.Raycast(ray, out var distance)) return null;
            var point = _picture.InverseTransformPoint(ray.GetPoint(distance));
            point.x = Mathf.Clamp(point.x, -0.5f, 0.5f);   // quad 1 × 1
            point.y = Mathf.Clamp(point.y, -0.5f, 0.5f);
            return _picture.TransformPoint(new Vector3(point.x, point.y, 0f));
        }

        /// <summary>Центр картинки — бросать, когда смотришь мимо.</summary>
        public Vector3 ScreenCenter => _picture != null ? _picture.position : transform.position;

        /// <summary>
        /// No local checks are made here; the server validates everything.
        /// </summary>
        public void RequestReact(int kind, Vector3 target) => ServerReactRpc(kind, target);

        // ------------------------------------------------------------- network

        [ServerRpc(RequireOwnership = false)]
        private void ServerReactRpc(int kind, Vector3 target, NetworkConnection caller = null)
        {
            // Valid kinds are 0, 1 and 2, with 2 meaning a tomato throw.
            if (caller == null || kind < 0 || kind >= 3) return;
            if (_area == null || !_area.IsSeated(caller.ClientId)) return;
            // Summing the components catches NaN or infinity in any one of them, since NaN or
            // opposite infinities make the sum NaN.
            if (float.IsNaN(target.x + target.y + target.z) || float.IsInfinity(target.x + target.y + target.z)) return;
            if (Vector3.Distance(target, ScreenCenter) > MaxTargetDistance) return;
            // Example: a reaction accepted at time 10.0 sets the next allowed time to 10.8. A
            // request at 10.5 is dropped and does not extend the wait.
            if (_serverNext.TryGetValue(caller.ClientId, out var next) && Time.time < next) return;
            _serverNext[caller.ClientId] = Time.time + Cooldown;

            ObserversReactRpc(caller.ClientId, kind, target);
        }

        [ObserversRpc]
        private void ObserversReactRpc(int clientId, int kind, Vector3 target)
        {
            ReactionsPlayed++;
            var gestures = FindGestures(clientId);
            if (gestures != null) gestures.PlayGesture(kind, target);
            // The throw runs even when no avatar was found; it then starts 4 units in front of the
            // target.
            if (kind == 2) StartCoroutine(ThrowTomato(gestures, target));
        }

        private IGestureTarget FindGestures(int clientId)
        {
            if (ClientManager == null) return null;
            // Returns the first spawned object owned by that client that has an IGestureTarget in
            // its children.
            foreach (var networked in ClientManager.Objects.Spawned.Values)
            {
                if (networked == null || networked.OwnerId != clientId) continue;
                var gestures = networked.GetComponentInChildren<IGestureTarget>();
                if (gestures != null) return gestures;
            }
            return null;
        }

        // -------------------------------------------------------------- pomidor

        private IEnumerator ThrowTomato(IGestureTarget thrower, Vector3 target)
        {
            // This wait lets the gesture's arm lift before the tomato appears.
            yield return new WaitForSeconds(0.45f);                    // рука поднялась
            var start = thrower != null ? thrower.HandPosition : target - transform.forward * 4f;
            var tomato = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            tomato.name = "Tomato";
            // The collider is removed so the tomato never hits or blocks anything.
            Destroy(tomato.GetComponent<Collider>());
            tomato.transform.localScale = Vector3.one * 0.22f;
            if (_tomatoMaterial != null) tomato.GetComponent<Renderer>().sharedMaterial = _tomatoMaterial;
            for (var t = 0f; t < FlightSeconds; t += Time.deltaTime)
            {
                var a = t / FlightSeconds;
                // The hop height 3.6·a·(1−a) peaks at 0.9 when a = 0.5. The last frame has a < 1,
                // so the splat, not the tomato, lands exactly on the target.
                tomato.transform.position = Vector3.Lerp(start, target, a) + Vector3.up * (3.6f * a * (1f - a));
                yield return null;
            }
            Destroy(tomato);
            Splat(target);
        }

        private void Splat(Vector3 point)
        {
            // The splat is counted even when no picture or material lets it be drawn.
            SplatsMade++;
            if (_picture == null || _splatMaterial == null) return;
            // Evicts oldest splats until there is room, keeping at most MaxSplats.
            while (_splats.Count >= MaxSplats)
            {
                var old = _splats.Dequeue();
                if (old != null) Destroy(old);
            }
            var splat = GameObject.CreatePrimitive(PrimitiveType.Quad);
            splat.name = "TomatoSplat";
            Destroy(splat.GetComponent<Collider>());
            var size = Random.Range(0.7f, 1.3f);
            splat.transform.SetParent(_picture, true);
            // The splat is pushed 0.03 units off the picture along its normal.
            splat.transform.position = point - _picture.forward * 0.03f;   // перед картинкой, без z-файта
            splat.transform.rotation = _picture.rotation * Quaternion.Euler(0f, 0f, Random.Range(0f, 360f));
            // Dividing by the picture's world scale keeps the splat 0.7–1.3 world units wide.
            // Example: picture scale (4, 2.25) with size 1 gives local scale (0.25, 0.444).
            splat.transform.localScale = new Vector3(size / _picture.lossyScale.x, size / _picture.lossyScale.y, 1f);
            var renderer = splat.GetComponent<Renderer>();
            renderer.sharedMaterial = _splatMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _splats.Enqueue(splat);
            StartCoroutine(FadeAndRemove(splat, renderer));

            PlaySplatSound(point);
        }

        private IEnumerator FadeAndRemove(GameObject splat, Renderer renderer)
        {
            yield return new WaitForSeconds(SplatLife);
            var block = new MaterialPropertyBlock();
            // Alpha falls from 1 to 0 over SplatFade seconds; at t = 1.5 it is 0.5. The loop stops
            // early if eviction has already destroyed the splat.
            for (var t = 0f; t < SplatFade && splat != null; t += Time.deltaTime)
            {
                // The splat material's shader must expose _BaseColor for the fade to show.
                block.SetColor("_BaseColor", new Color(1, 1, 1, 1f - t / SplatFade));
                renderer.SetPropertyBlock(block);
                yield return null;
            }
            if (splat != null) Destroy(splat);
        }

        private void PlaySplatSound(Vector3 point)
        {
            if (_splatSound == null)              // шлёп: шум + падающая синусоида
            {
                // 22050 / 5 gives 4410 samples, or 0.2 seconds. The thump sweeps from 180 Hz down
                // to 60 Hz while the noise dies faster.
                const int rate = 22050;
                var data = new float[rate / 5];
                // A fixed seed makes the noise identical on every client and every run.
                var random = new System.Random(5);
                for (var i = 0; i < data.Length; i++)
                {
                    var a = (float)i / data.Length;
                    var noise = ((float)random.NextDouble() * 2f - 1f) * Mathf.Exp(-9f * a) * 0.5f;
                    var thump = Mathf.Sin(2f * Mathf.PI * (180f - 120f * a) * i / rate) * Mathf.Exp(-6f * a) * 0.4f;
                    data[i] = noise + thump;
                }
                _splatSound = AudioClip.Create("TomatoSplat", data.Length, 1, rate, false);
                _splatSound.SetData(data, 0);
            }
            AudioSource.PlayClipAtPoint(_splatSound, point, Cooldown);
        }

        private void OnDestroy()
        {
            // The clip is created at runtime, so it is destroyed with the component.
            if (_splatSound != null) Destroy(_splatSound);
        }
    }
}
