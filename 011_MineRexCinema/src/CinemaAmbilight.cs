/*
 * Samples the playing video on the GPU and turns its edges into a soft coloured border and a point
 * light around the screen. Init stores the screen and its surface renderer and calls Build, which
 * creates the border quad with its texture and material, the light and the 16×16 render target;
 * RefreshLayout sizes the quad and precomputes a per-texel fade. While the effect is armed, each
 * Update blits the frame into the small target every ReadInterval and requests an async readback.
 * OnRead trims dark edge bands and fills _target and _targetAverage, and Update eases _current and
 * _average towards them, uploads the texture and drives the light. Only one readback is in flight
 * at a time, guarded by _reading.
 */
using MineRex.Core;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace MineRex.Cinema
{
    /// <summary>
    /// Лёгкая «амбилайт»-подсветка вокруг экрана. Кадр видео ужимается до 16×16 пикселей на видеокарте,
    /// цвета его краёв ложатся на рамку 64×40 за полотном и сменяются раз в 0,1 с. Точечный источник
    /// перед полотном светит средним цветом рамки. Если кадр тёмный или картинки нет, рамка и
    /// источник плавно гаснут.
    /// </summary>
    public sealed class CinemaAmbilight : MonoBehaviour
    {
        /// <summary>
        /// Side of the square GPU sample. Bilinear and Brightness index pixels as y * Sample + x,
        /// so the readback must be exactly this size.
        /// </summary>
        const int Sample = 16;
        /// <summary>
        /// Яркость, ниже которой крайняя строка или столбец кадра считается чёрной полосой и не учитывается.
        /// </summary>
        const float BlackBar = 0.04f;
        /// <summary>
        /// Как часто сэмпл забирается с GPU.
        /// </summary>
        const float ReadInterval = 0.1f;
        /// <summary>
        /// Скорость экспоненциального сглаживания навстречу цели.
        /// </summary>
        const float Smoothing = 6f;
        /// <summary>
        /// Насколько рамка выступает за края полотна, в мировых единицах.
        /// </summary>
        const float Reach = 3.2f;
        /// <summary>
        /// Наибольшая непрозрачность рамки.
        /// </summary>
        const float MaxAlpha = 0.8f;
        /// <summary>
        /// Border texture resolution. The three per-texel arrays below hold GlowWidth * GlowHeight
        /// entries in row-major order, indexed y * GlowWidth + x.
        /// </summary>
        const int GlowWidth = 64;
        const int GlowHeight = 40;
        const float GlowLightIntensity = 1.2f;
        const float GlowLightRange = 14f;
        /// <summary>
        /// OnRead writes _target, and Update eases _current towards it every frame and uploads it.
        /// _falloff holds the fixed per-texel alpha ceiling computed in RefreshLayout.
        /// </summary>
        readonly Color[] _target = new Color[GlowWidth * GlowHeight];
        readonly Color[] _current = new Color[GlowWidth * GlowHeight];
        readonly float[] _falloff = new float[GlowWidth * GlowHeight];
        CinemaScreen _screen;
        Renderer _surface;
        Transform _back;
        RenderTexture _small;
        Material _material;
        Texture2D _glow;
        Color _targetAverage;
        Color _average;
        Light _light;
        float _readTimer;
        /// <summary>
        /// Set between a readback request and its callback, so a new request waits until OnRead has
        /// run.
        /// </summary>
        bool _reading;
        /// <summary>
        /// How far the border extends past each canvas edge, as a fraction of the canvas size in
        /// the quad's local units.
        /// </summary>
        float _reachX;
        float _reachY;

        /// <summary>
        /// Рамка сейчас заметно светится.
        /// </summary>
        public bool IsGlowing => _average.a > 0.05f;

        /// <summary>
        /// Update stays idle until Build has created the material, so this must be called once
        /// before anything shows.
        /// </summary>
        internal void Init(CinemaScreen screen, Renderer surface)
        {
            _screen = screen;
            _surface = surface;
            Build();
        }

        void Build()
        {
            // Any early return here leaves _material null, which keeps Update idle for good.
            if (_surface == null)
            {
                return;
            }
            // Неосвещаемый шейдер: рамка светится сама.
            var plain = Shader.Find("Sprites/Default");
            if (plain == null)
            {
                return;
            }
            _glow = new Texture2D(GlowWidth, GlowHeight, TextureFormat.RGBA32, false);
            _glow.hideFlags = HideFlags.HideAndDontSave;
            _glow.wrapMode = TextureWrapMode.Clamp;
            _glow.filterMode = FilterMode.Bilinear;
            // _current is all clear at this point, so the border starts fully transparent.
            _glow.SetPixels(_current);
            _glow.Apply();
            _material = new Material(plain) { mainTexture = _glow };
            var border = GameObject.CreatePrimitive(PrimitiveType.Quad);
            border.name = "Ambilight";
            Destroy(border.GetComponent<Collider>());
            border.transform.SetParent(_surface.transform, false);
            // A small local +Z offset places the quad just behind the surface, since a Unity quad
            // faces -Z.
            border.transform.localPosition = new Vector3(0f, 0f, 0.005f);
            _back = border.transform;
            var borderRenderer = border.GetComponent<Renderer>();
            borderRenderer.shadowCastingMode = ShadowCastingMode.Off;
            borderRenderer.receiveShadows = false;
            borderRenderer.sharedMaterial = _material;
            // Must run after _back is set, because RefreshLayout returns early without it.
            RefreshLayout();
            var lightObject = new GameObject("AmbilightLight");
            lightObject.transform.SetParent(transform, false);
            // The light sits two units in front of the surface's bounds centre and starts at zero
            // intensity until the average colour rises.
            lightObject.transform.position = _surface.bounds.center - _surface.transform.forward * 2f;
            _light = lightObject.AddComponent<Light>();
            _light.type = LightType.Point;
            _light.range = GlowLightRange;
            _light.intensity = 0f;
            _light.shadows = LightShadows.None;
            _small = new RenderTexture(Sample, Sample, 0, RenderTextureFormat.ARGB32)
            { name = "AmbilightSample" };
            _small.Create();
        }

        /// <summary>
        /// Пересчитывает размер рамки и спад её яркости под текущий масштаб полотна.
        /// </summary>
        public void RefreshLayout()
        {
            if (_surface == null || _back == null)
            {
                return;
            }
            var scale = _surface.transform.lossyScale;
            // Reach is in world units, so dividing by the surface's world scale turns it into a
            // fraction of the canvas. For scale.x = 16, _reachX = 0.2 and the quad becomes 1.4
            // times the canvas width.
            _reachX = Reach / Mathf.Max(ReadInterval, Mathf.Abs(scale.x));
            _reachY = Reach / Mathf.Max(ReadInterval, Mathf.Abs(scale.y));
            _back.localScale = new Vector3(1f + 2f * _reachX, 1f + 2f * _reachY, 1f);
            // Old colours were laid out for the previous geometry, so both buffers are wiped and
            // the glow fades in again.
            System.Array.Clear(_target, 0, _target.Length);
            System.Array.Clear(_current, 0, _current.Length);
            for (var y = 0; y < GlowHeight; y++)
            {
                for (var x = 0; x < GlowWidth; x++)
                {
                    // u and v map a texel centre into canvas UV and go below 0 or above 1 in the
                    // extension. For x = 0 with _reachX = 0.2, u ≈ -0.19 and over ≈ 0.95, so the
                    // stored ceiling is 0.8 × 0.055² ≈ 0.0024, while texels over the canvas get
                    // the full 0.8.
                    var u = ((x + 0.5f) / GlowWidth - 0.5f) * (1f + 2f * _reachX) + 0.5f;
                    var v = ((y + 0.5f) / GlowHeight - 0.5f) * (1f + 2f * _reachY) + 0.5f;
                    var over = Mathf.Max(new[] { 0f, -u, u - 1f }) / _reachX;
                    var under = Mathf.Max(new[] { 0f, -v, v - 1f }) / _reachY;
                    // Distance is measured radially, so the corners fade out along a rounded edge.
                    var falloff = 1f - Mathf.Clamp01(Mathf.Sqrt(over * over + under * under));
                    _falloff[y * GlowWidth + x] = MaxAlpha * falloff * falloff;
                }
            }
        }

        void Update()
        {
            if (_material == null || _screen == null)
            {
                return;
            }
            // A missing settings object counts as enabled; only an explicit false turns the effect
            // off.
            var armed = SettingsService.CurrentOrNull()?.CinemaAmbilight != false &&
                        _screen.HasPicture && _screen.ScreenTexture != null;
            if (!armed)
            {
                // When disarmed, the targets go to clear, and the smoothing below fades the border
                // and light out instead of cutting them.
                System.Array.Clear(_target, 0, _target.Length);
                _targetAverage = Color.clear;
            }
            else
            {
                _readTimer -= Time.deltaTime;
                // Without async readback support no sample is ever taken, so the target keeps its
                // last value.
                if (_readTimer <= 0f && !_reading && SystemInfo.supportsAsyncGPUReadback)
                {
                    _readTimer = ReadInterval;
                    Graphics.Blit(_screen.ScreenTexture, _small);
                    _reading = true;
                    AsyncGPUReadback.Request(_small, 0, OnRead);
                }
            }
            // Once both the shown and the target averages are nearly zero, texture uploads and
            // light updates stop.
            if (_average.a < 0.002f && _targetAverage.a < 0.002f)
            {
                return;
            }
            // Easing is frame-rate independent. At 60 fps blend ≈ 0.095, and about 63% of the gap
            // closes in a sixth of a second.
            var blend = 1f - Mathf.Exp(-Smoothing * Time.deltaTime);
            for (var i = 0; i < _current.Length; i++)
            {
                _current[i] = Color.Lerp(_current[i], _target[i], blend);
            }
            _average = Color.Lerp(_average, _targetAverage, blend);
            _glow.SetPixels(_current);
            _glow.Apply(false);
            if (_light != null)
            {
                _light.color = new Color(_average.r, _average.g, _average.b);
                _light.intensity = GlowLightIntensity * _average.a;
            }
        }

        void OnRead(AsyncGPUReadbackRequest request)
        {
            // Cleared first, so an error does not block later requests.
            _reading = false;
            // this == null uses Unity's destroyed-object check, because the callback can arrive
            // after OnDestroy.
            if (request.hasError || this == null || _glow == null)
            {
                return;
            }
            var pixels = request.GetData<Color32>();
            var left = 0;
            // Dark edge columns and rows are trimmed as bars, at most seven from each side, so at
            // least two columns and two rows always remain. The rows are tested only within the
            // trimmed column range.
            while (left < 7 && Brightness(pixels, left, left + 1, 0, Sample) < BlackBar)
            {
                left++;
            }
            var right = Sample;
            while (right > 9 && Brightness(pixels, right - 1, right, 0, Sample) < BlackBar)
            {
                right--;
            }
            var bottom = 0;
            while (bottom < 7 && Brightness(pixels, left, right, bottom, bottom + 1) < BlackBar)
            {
                bottom++;
            }
            var top = Sample;
            while (top > 9 && Brightness(pixels, left, right, top - 1, top) < BlackBar)
            {
                top--;
            }
            var sum = Color.clear;
            var counted = 0;
            for (var y = 0; y < GlowHeight; y++)
            {
                // Clamping v and u projects every extension texel onto the nearest canvas edge, so
                // outside texels take the colour of the frame's border. ramp and column then map
                // 0..1 onto pixel centres of the trimmed area; for example, bottom = 2 and top =
                // 14 give rows 2.5..13.5.
                var v = Mathf.Clamp01((((y + 0.5f) / GlowHeight - 0.5f) * (1f + 2f * _reachY)) + 0.5f);
                var ramp = Mathf.Lerp(bottom + 0.5f, top - 0.5f, v);
                for (var x = 0; x < GlowWidth; x++)
                {
                    var i = y * GlowWidth + x;
                    var falloff = _falloff[i];
                    // Texels with no ceiling, such as the far corners, are cleared without
                    // sampling.
                    if (falloff <= 0f)
                    {
                        _target[i] = Color.clear;
                        continue;
                    }
                    var u = Mathf.Clamp01((((x + 0.5f) / GlowWidth - 0.5f) * (1f + 2f * _reachX)) + 0.5f);
                    var column = Mathf.Lerp(left + 0.5f, right - 0.5f, u);
                    var color = Bilinear(pixels, column, ramp);
                    var brightness = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
                    // Alpha tracks brightness, so dark frames fade the border: a strongest channel
                    // of 0.2 gives 0.36 before the ceiling applies.
                    color.a = Mathf.Clamp01(brightness * 1.8f) * falloff;
                    _target[i] = color;
                    // Texels over the canvas carry the full 0.8 ceiling and sit hidden behind it,
                    // so only extension texels feed the average; that average leaves out the
                    // falloff, so the light follows brightness alone.
                    if (falloff < 0.7992f)
                    {
                        sum += new Color(color.r, color.g, color.b, Mathf.Clamp01(brightness * 1.8f));
                        counted++;
                    }
                }
            }
            _targetAverage = counted > 0 ? sum / counted : Color.clear;
        }

        /// <summary>
        /// Coordinates are in sample pixels with centres at n + 0.5. After the shift both are
        /// clamped to 0..Sample-1, so the edges repeat the outermost pixel.
        /// </summary>
        static Color Bilinear(NativeArray<Color32> data, float sx, float sy)
        {
            var fx = Mathf.Clamp(sx - 0.5f, 0f, Sample - 1);
            var fy = Mathf.Clamp(sy - 0.5f, 0f, Sample - 1);
            var x0 = (int)fx;
            var y0 = (int)fy;
            var x1 = Mathf.Min(x0 + 1, Sample - 1);
            var y1 = Mathf.Min(y0 + 1, Sample - 1);
            var tx = fx - x0;
            var ty = fy - y0;
            var lower = Color.Lerp(data[y0 * Sample + x0], data[y0 * Sample + x1], tx);
            var upper = Color.Lerp(data[y1 * Sample + x0], data[y1 * Sample + x1], tx);
            return Color.Lerp(lower, upper, ty);
        }

        /// <summary>
        /// Averages the rectangle [x0, x1) × [y0, y1), scales the result to 0..1 and returns the
        /// strongest channel; an empty rectangle gives 0.
        /// </summary>
        static float Brightness(NativeArray<Color32> data, int x0, int x1, int y0, int y1)
        {
            var sum = Vector3.zero;
            var count = 0;
            for (var y = y0; y < y1; y++)
            {
                for (var x = x0; x < x1; x++)
                {
                    var pixel = data[y * Sample + x];
                    sum += new Vector3(pixel.r, pixel.g, pixel.b);
                    count++;
                }
            }
            sum /= Mathf.Max(1, count) * 255f;
            return Mathf.Max(sum.x, Mathf.Max(sum.y, sum.z));
        }

        /// <summary>
        /// Releases the GPU target and destroys the texture and material made in Build. Each is
        /// null-checked because Build may have stopped early.
        /// </summary>
        void OnDestroy()
        {
            if (_small != null)
            {
                _small.Release();
                Destroy(_small);
            }
            if (_material != null)
            {
                Destroy(_material);
            }
            if (_glow != null)
            {
                Destroy(_glow);
            }
        }
    }
}
